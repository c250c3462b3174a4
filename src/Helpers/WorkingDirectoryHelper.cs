/*
 * Picks the directory for application files once and caches it. On macOS it uses a fixed
 * Application Support folder under the root user's library and creates it if missing. Other
 * platforms use the application base directory.
 */
using System;
using System.IO;

namespace S302_CSHARP.Helpers
{
    public static class WorkingDirectoryHelper
    {
        private static string? _workingDirectory;

        public static string WorkingDirectory
        {
            get
            {
                // The first read initializes the value; later reads return the cached path.
                if (_workingDirectory == null)
                {
                    InitWorkingDirectory();
                }
                return _workingDirectory!;
            }
        }

        private static void InitWorkingDirectory()
        {
            _workingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            
            if (OperatingSystem.IsMacOS())
            {
                string path = "/var/root/Library/Application Support/com.Rennodex.SteamCommunity302";
                if (!Directory.Exists(path))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(path);
                }
                _workingDirectory = path;
            }
            else
            {
                _workingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Joins a name onto the working directory; for example "settings.json" resolves inside the
        /// base directory on Windows.
        /// </summary>
        public static string GetFilePath(string filename)
        {
            return Path.Combine(WorkingDirectory, filename);
        }
    }
}
