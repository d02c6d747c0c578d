namespace McRoomLauncher
{
    // Minecraft 进度回调
    public delegate void McProgressHandler(McProgress p);
}
