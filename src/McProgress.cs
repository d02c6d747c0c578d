namespace McRoomLauncher
{
    /// <summary>
    /// A progress snapshot of an install job.
    /// </summary>
    public class McProgress
    {
        public string Stage = "";
        public string Message = "";
        public int FilesDone;
        public int FilesTotal;
        public long BytesDone;
        public long BytesTotal;
        public double SpeedBps;

        /// <summary>
        /// By bytes when the total is known, else by files; 0..100.
        /// </summary>
        public int Percent
        {
            get
            {
                long p = 0;
                if (BytesTotal > 0) p = BytesDone * 100 / BytesTotal;
                else if (FilesTotal > 0) p = (long)FilesDone * 100 / FilesTotal;
                if (p < 0) return 0;
                if (p > 100) return 100;
                return (int)p;
            }
        }
    }
}
