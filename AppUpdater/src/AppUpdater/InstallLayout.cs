/*
 * Defines the folder, executable, process and package-prefix names of each component, and removes
 * leftover folders from older layouts. Other code reads Components to locate files and processes,
 * and CleanupLegacyPhantomDirs checks that table before deleting anything.
 */
using System;
using System.IO;

namespace AppUpdater
{
    /// <summary>
    /// Single source of truth for where each JalviDex component lives on disk.
    /// </summary>
    internal static class InstallLayout
    {
        /// <summary>
        /// Folder names under the install root.
        /// </summary>
        public const string Service = "Service";
        public const string Child = "CysaRia";
        public const string Manager = "Manager";
        public const string AppUpdater = "AppUpdate";
        public const string Chat = "Chat";

        /// <summary>
        /// Package name prefixes, paired with components as zipPrefix.
        /// </summary>
        public const string ZipService = "QuadeDor";
        public const string ZipChild = "CysaRia";
        public const string ZipManager = "JalviDexManager";
        public const string ZipAppUpdater = "AppUpdater";
        public const string ZipChat = "ChatApp";

        /// <summary>
        /// Directories from older layouts, removed when they are still present
        /// and not used by a current component.
        /// </summary>
        private static readonly string[] LegacyPhantomDirs = { "QuadeDor", "JalviDexManager", "AppUpdater" };

        /// <summary>
        /// Each legacy name is skipped when a current component uses that folder, compared ignoring
        /// case; otherwise its folder under root is deleted with all its contents. Failures are
        /// logged and don't stop the loop, and log may be null. With the current table none of the
        /// three legacy names matches a component folder, so each one that exists is removed.
        /// </summary>
        public static void CleanupLegacyPhantomDirs(string root, Action<string> log)
        {
            foreach (string folder in LegacyPhantomDirs)
            {
                bool isCurrentLayout = false;
                foreach (var c in Components)
                {
                    if (string.Equals(c.folder, folder, StringComparison.OrdinalIgnoreCase))
                    { isCurrentLayout = true; break; }
                }
                if (isCurrentLayout)
                {
                    continue;
                }

                string path = Path.Combine(root, folder);
                if (!Directory.Exists(path))
                {
                    continue;
                }
                try
                {
                    Directory.Delete(path, recursive: true);
                    log?.Invoke("  Removed stale phantom directory: " + folder);
                }
                catch (Exception ex)
                {
                    log?.Invoke("  Could not remove phantom directory " + folder + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// folder, exe, process, zip-prefix.
        /// </summary>
        public static readonly (string folder, string exeName, string procName, string zipPrefix)[] Components =
        {
            (Service,    "QuadeDor.exe", "QuadeDor", ZipService),
            (Child,      "CysaRia.exe",   "CysaRia",   ZipChild),
            (Manager,    "JalviDexManager.exe", "JalviDexManager", ZipManager),
            (AppUpdater, "AppUpdater.exe",       "AppUpdater",       ZipAppUpdater),
            (Chat,       "3EyesChat.exe",        "Chat",             "3EyesChat"),
        };
    }
}
