/*
 * Windows-only timing heuristics: system uptime comes from GetTickCount64, in milliseconds since
 * boot, and is compared with minute thresholds, while other platforms get false or the default
 * delay. IsLikelyStartupLaunch treats the process as launched at boot when both the system and the
 * process are young.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace S302_CSHARP.Helpers;

public static class WindowsStartupHelper
{
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
    
    /// <summary>
    /// 检查系统是否刚刚启动（最近几分钟内）
    /// </summary>
    public static bool IsSystemRecentlyStarted(int minutesThreshold = 5)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        
        try
        {
            var uptime = GetTickCount64();
            // Example: 420000 ms gives 7.0 minutes, which is under the 10-minute threshold used
            // below but not under the default 5.
            var uptimeMinutes = uptime / 60000.0;
            return uptimeMinutes < minutesThreshold;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// 获取系统启动后的推荐延迟时间
    /// </summary>
    public static int GetRecommendedTrayIconDelay()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 1000;
        }
        
        // 如果系统刚启动，等待更长时间
        if (IsSystemRecentlyStarted())
        {
            // Within the first 5 minutes of uptime the delay is 5000 ms instead of 1000.
            return 5000; // 启动后5秒
        }
        
        return 1000; // 正常情况下1秒
    }
    
    /// <summary>
    /// 检查是否是开机启动
    /// </summary>
    public static bool IsLikelyStartupLaunch()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        
        try
        {
            // 检查系统运行时间（更宽松的条件）
            var recentlyStarted = IsSystemRecentlyStarted(10); // 延长到10分钟
            
            // 检查当前进程启动时间
            var currentProcess = Process.GetCurrentProcess();
            // Both times are local, so the difference is the process age.
            var processUptime = DateTime.Now - currentProcess.StartTime;
            var processRecentlyStarted = processUptime.TotalMinutes < 2; // 延长到2分钟
            
            // 如果系统和进程都是最近启动的，很可能是开机启动
            return recentlyStarted && processRecentlyStarted;
        }
        catch (Exception)
        {
            // Any failure is treated as a normal launch, so the shorter tray wait is used.
            return false;
        }
    }
}
