namespace AppUpdater
{
    /// <summary>
    /// The answer of GET {base}/api/HasUpdates: the newest package and where to get it.
    /// </summary>
    internal class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Checksum { get; set; }
    }
}
