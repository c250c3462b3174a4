/*
 * Shows a system notification. Only Windows callers use it: a tray balloon is raised through
 * PowerShell and Windows Forms, which every Windows install has. Failures are swallowed, and other
 * platforms get nothing.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace S302_CSHARP.Helpers;

public static class NotificationHelper
{
    public static void ShowNotification(string title, string message)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Single quotes are doubled so the texts stay PowerShell string literals.
            string script =
                "Add-Type -AssemblyName System.Windows.Forms; Add-Type -AssemblyName System.Drawing; " +
                "$n = New-Object System.Windows.Forms.NotifyIcon; $n.Icon = [System.Drawing.SystemIcons]::Information; $n.Visible = $true; " +
                $"$n.ShowBalloonTip(5000, '{title.Replace("'", "''")}', '{message.Replace("'", "''")}', 'Info'); Start-Sleep -Seconds 6; $n.Dispose()";
            // -EncodedCommand takes UTF-16LE in Base64, which keeps quotes and line breaks intact.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -WindowStyle Hidden -EncodedCommand {encoded}",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception)
        {
            // 忽略通知失败
        }
    }
}
