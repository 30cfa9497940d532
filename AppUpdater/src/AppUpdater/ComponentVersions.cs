using System.Collections.Generic;

namespace AppUpdater
{
    /// <summary>
    /// Installed version of each component; All keeps them in the order they were read.
    /// </summary>
    internal class ComponentVersions
    {
        public Dictionary<string, string> All { get; } = new Dictionary<string, string>();
        public string CysaRia { get; set; }
        public string JalviDexManager { get; set; }
        public string QuadeDor { get; set; }
        public string AppUpdater { get; set; }
        public string Chat { get; set; }
    }
}
