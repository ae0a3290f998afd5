namespace ZalsaLin.Launcher.Models
{
    /// <summary>
    /// One expected client file with its byte size and SHA-256 digest.
    /// </summary>
    public class ClientManifestFile
    {
        /// <summary>Relativer Pfad ohne führenden Slash und mit Forward-Slashes (z.B. "Data/data.it4").</summary>
        public string Path { get; set; } = string.Empty;

        public long Size { get; set; }

        public string Sha256 { get; set; } = string.Empty;
    }
}
