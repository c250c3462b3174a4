/*
 * Deletes the generated root certificate files or the site certificate files from the working
 * directory, then reports success or the exception message in a toast, so the backend makes new
 * ones when it next starts. RequestElevation starts the current executable again with
 * administrator rights. On macOS it first checks for full disk access; without it, it shows a
 * dialog, asks for that access and exits. StartLogWatcherAsync sets up the log watcher and creates
 * a single repeating timer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using S302_CSHARP.Helpers;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System.Diagnostics;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace S302_CSHARP;

/// <summary>
/// 程序主窗口
/// </summary>
public partial class MainWindow : SukiWindow
{
    internal async void ResetAddHostCert()
    {
        // A failure stops the loop at that file, so files already deleted stay deleted, later ones
        // remain, and the error toast shows why.
        try
        {
            // Files that are already missing are skipped, so resetting twice still ends in the
            // success toast.
            foreach (string fileName in new string[] { "steamcommunityCA.pem", "steamcommunityCA.key" })
            {
                string path = WorkingDirectoryHelper.GetFilePath(fileName);
                if (File.Exists(path))
                    File.Delete(path);
            }

            this.ToastManager.CreateToast()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Success)
                .WithTitle("成功")
                .WithContent("根证书已重置，重启后端后生效")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
        catch (Exception ex)
        {
            this.ToastManager.CreateToast()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                .WithTitle("错误")
                .WithContent($"重置失败: {ex.Message}")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(4))
                .Queue();
        }
    }

    internal async void ResetSiteCert()
    {
        try
        {
            // The certificate, its signing request and its key are all removed.
            foreach (string fileName in new string[] { "steamcommunity.crt", "steamcommunity.csr", "steamcommunity.key" })
            {
                string path = WorkingDirectoryHelper.GetFilePath(fileName);
                if (File.Exists(path))
                    File.Delete(path);
            }

            this.ToastManager.CreateToast()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Success)
                .WithTitle("成功")
                .WithContent("网站证书已重置，重启后端后生效")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(3))
                .Queue();
        }
        catch (Exception ex)
        {
            this.ToastManager.CreateToast()
                .OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                .WithTitle("错误")
                .WithContent($"重置失败: {ex.Message}")
                .Dismiss().ByClicking()
                .Dismiss().After(TimeSpan.FromSeconds(4))
                .Queue();
        }
    }

    private static async void RequestElevation()
    {
        try
        {
            // The "runas" verb needs UseShellExecute and brings up the Windows elevation prompt.
            // If the user declines it, Process.Start throws and the catch exits. This instance is
            // not closed here.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule!.FileName,
                    Arguments = ELEVATION_ATTEMPT_ARG,
                    Verb = "runas",
                    UseShellExecute = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string processPath = Environment.ProcessPath!;
                string arguments = ELEVATION_ATTEMPT_ARG;
                Console.WriteLine(HasFullDiskAccess());

                // Without full disk access this instance never reaches the elevated restart. It
                // waits for the dialog to close, requests access and exits with code 0, so the
                // program must be started again once access is granted.
                if (!HasFullDiskAccess())
                {
                    string dialogScript = "display dialog \\\"Full disk access is required to access system files.\\r\\n Please grant [UsbEAm Hosts Editor] [Full Disk Access] in the system settings that will appear next.\\r\\n 需要完整磁盘访问权限来访问系统文件\\r\\n请在接下来弹出的系统设置中对[UsbEAm Hosts Editor]授予[完整磁盘访问权限] \\\" buttons {\\\"OK\\\"}";
                    var dialogInfo = new ProcessStartInfo();
                    dialogInfo.FileName = "osascript";
                    dialogInfo.Arguments = "-e \"" + dialogScript + "\"";
                    dialogInfo.RedirectStandardOutput = false;
                    dialogInfo.RedirectStandardError = false;
                    dialogInfo.UseShellExecute = false;
                    dialogInfo.CreateNoWindow = true;
                    Console.WriteLine("Generated osascript command:");
                    Console.WriteLine("osascript -e " + dialogScript);
                    Process.Start(dialogInfo)?.WaitForExit();
                    RequestFullDiskAccess();
                    Environment.Exit(0);
                }

                // The path sits inside a quoted shell command, inside an AppleScript string,
                // inside the osascript -e argument, and each layer needs its own escaping. For
                // example, /Apps/A"B becomes /Apps/A\"B.
                string escapedPath = processPath.Replace("\"", "\\\"");
                string script = $"do shell script \\\"\\\\\\\"{escapedPath}\\\\\\\" {arguments}\\\" with administrator privileges";
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "osascript";
                startInfo.Arguments = "-e \"" + script + "\"";
                startInfo.RedirectStandardOutput = false;
                startInfo.RedirectStandardError = false;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                Console.WriteLine("Generated osascript command:");
                Console.WriteLine("osascript -e \"" + script + "\"");
                // osascript is not waited on, and this instance exits at once. If the password
                // prompt is declined, no copy keeps running.
                Process.Start(startInfo);
                Environment.Exit(0);
            }
        }
        catch (Exception)
        {
            // Any exception ends the program with code 1.
            Environment.Exit(1);
        }
    }

    private async System.Threading.Tasks.Task StartLogWatcherAsync()
    {
        try
        {
            InitLogWatcher();
            // The null check stops repeated calls from stacking timers. The one timer calls
            // OnDelayedLogCheck on a thread-pool thread every 500 ms, after a first 500 ms delay.
            if (delayedLogCheckTimer == null)
            {
                delayedLogCheckTimer = new System.Threading.Timer(OnDelayedLogCheck, null, 500, 500);
            }
        }
        catch
        {
        }
    }
}
