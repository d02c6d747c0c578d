/*
 * Describes one downloadable update file; Usable needs a name, a URL and a 64-character Sha256
 * value; HasMirror needs a non-empty mirror.
 */
namespace McRoomLauncher
{
    public class UpdateFile
    {
        public string Name = "";
        public string Url = "";
        public string Mirror = "";
        public string Sha256 = "";
        public long Size;

        public bool Usable { get { return Name.Length > 0 && Url.Length > 0 && Sha256.Length == 64; } }
        public bool HasMirror { get { return Mirror.Length > 0; } }
    }
}
