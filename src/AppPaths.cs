using System;
using System.IO;

namespace KeyPress
{
    /// <summary>
    /// Where KeyPress keeps its files: a KeyPress folder under the user's application data. The
    /// folder is looked up on every use, so it follows the environment of the moment (under Mono,
    /// HOME and XDG_CONFIG_HOME).
    /// </summary>
    internal static class AppPaths
    {
        // Set by Program's test modes, so that they never touch the user's settings.
        public static string OverrideFolder { get; set; }

        public static string Folder
        {
            get
            {
                return OverrideFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KeyPress");
            }
        }

        public static string ConfigFile { get { return Path.Combine(Folder, "config.json"); } }

        public static string BackupFile { get { return Path.Combine(Folder, "config.json.bak"); } }

        public static string LogFile { get { return Path.Combine(Folder, "keypress.log"); } }
    }
}
