/*
 * Describes a client build: version, channel, base URL, the game executable's relative path, and
 * the list of files with their sizes and hashes.
 */
namespace ZalsaLin.Launcher.Models
{
    public class ClientManifest
    {
        public string Version { get; set; } = string.Empty;

        public string Channel { get; set; } = string.Empty;

        public string BaseUrl { get; set; } = string.Empty;

        /// <summary>Relativer Pfad des Spiel-EXE innerhalb des Client-Installationsordners.</summary>
        public string MainExecutablePath { get; set; } = string.Empty;

        public List<ClientManifestFile> Files { get; set; } = new();
    }
}
