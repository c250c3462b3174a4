/*
 * On macOS the program keeps its files in the working directory, while the rules file ships beside
 * the executable. This keeps the two folders in step for the program's own files: a copy on one
 * side only is copied to the other, and where both exist the newer replaces the older.
 */
using System;
using System.IO;

namespace S302_CSHARP.Helpers;

public static class ConfigurationSyncHelper
{
    private static readonly string[] SyncedFiles = { "S302_rules.ini", "S302.ini", "pac_user.txt", "dns_hosts.txt", "dns_blacklist.txt" };

    public static void SyncConfigurationFiles()
    {
        SyncConfigurationFiles(AppDomain.CurrentDomain.BaseDirectory, WorkingDirectoryHelper.WorkingDirectory);
    }

    internal static void SyncConfigurationFiles(string appDirectory, string workingDirectory)
    {
        // Both paths are the same folder everywhere but macOS; then there is nothing to do.
        if (Path.GetFullPath(appDirectory).TrimEnd('/') == Path.GetFullPath(workingDirectory).TrimEnd('/'))
        {
            return;
        }

        foreach (var fileName in SyncedFiles)
        {
            var appFile = new FileInfo(Path.Combine(appDirectory, fileName));
            var workFile = new FileInfo(Path.Combine(workingDirectory, fileName));
            try
            {
                if (appFile.Exists && (!workFile.Exists || appFile.LastWriteTimeUtc > workFile.LastWriteTimeUtc))
                {
                    appFile.CopyTo(workFile.FullName, true);
                }
                else if (workFile.Exists && (!appFile.Exists || workFile.LastWriteTimeUtc > appFile.LastWriteTimeUtc))
                {
                    workFile.CopyTo(appFile.FullName, true);
                }
            }
            catch (Exception)
            {
                // One file that cannot be copied does not stop the others.
            }
        }
    }
}
