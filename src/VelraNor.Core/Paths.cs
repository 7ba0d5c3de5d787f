/*
 * Fixes the application's base directory and resolves the settings file and other configuration
 * files directly beneath it.
 */
using System.IO;

namespace VelraNor
{
    public static class Paths
    {
        public static string BaseDirectory
        {
            get
            {
                return "C:\\VelraNor";
            }
        }

        public static string SettingsFilePath
        {
            get
            {
                return Path.Combine(BaseDirectory, "Settings.json");
            }
        }

        public static string ResolveConfigFile(string fileName)
        {
            return Path.Combine(BaseDirectory, fileName);
        }
    }
}
