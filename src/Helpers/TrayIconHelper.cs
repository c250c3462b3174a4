/*
 * Shows a tray icon with a three-item native menu and forwards icon and menu clicks to the owner
 * as events. On Windows, InitializeTrayIconAsync first polls until the taskbar window exists and
 * the shell answers a taskbar-position query, then builds the icon on the UI thread. If that wait
 * times out, it returns false and starts a timer that re-checks every two seconds, up to ten
 * ticks, and builds the icon once the tray is ready. Menu bitmaps are rendered from geometry
 * resources tinted with the app's primary color. Dispose hides the icon and releases the timer and
 * the bitmaps.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Path = Avalonia.Controls.Shapes.Path;

namespace S302_CSHARP.Helpers;

public class TrayIconHelper
{
    /// <summary>
    /// Null until CreateTrayIconAsync succeeds, so UpdateServiceMenuItem does nothing before then.
    /// </summary>
    private TrayIcon? _trayIcon;
    private Timer? _retryTimer;
    private readonly SemaphoreSlim _retryGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Counts retry timer ticks and is reset to 0 on success; with 10 ticks every 2000 ms, retrying
    /// lasts about 20 seconds after the initial wait fails.
    /// </summary>
    private int _retryCount = 0;
    private const int MAX_RETRY_COUNT = 10;
    private const int RETRY_INTERVAL_MS = 2000; // 2秒重试一次
    
    // Pre-rendered bitmaps
    private Bitmap? _iconLogo;
    /// <summary>
    /// Set by PrepareIcons; each stays null if its resource is missing or fails to render, and the
    /// menu item then shows no icon.
    /// </summary>
    private Bitmap? _iconPlay;
    private Bitmap? _iconStop;
    private Bitmap? _iconExit;
    
    /// <summary>
    /// Passed by reference to SHAppBarMessage, so the field order must match the native structure,
    /// which sequential layout keeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public RECT rc;
        public IntPtr lParam;
    }
    
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
    
    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);
    
    [DllImport("shell32.dll")]
    private static extern IntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);
    
    /// <summary>
    /// Asks the shell for the taskbar bounds; here only whether the call returns nonzero is used.
    /// </summary>
    private const int ABM_GETTASKBARPOS = 0x00000005;
    
    /// <summary>
    /// TrayIconClicked is raised both by clicking the icon and by the first menu item.
    /// </summary>
    public event EventHandler<EventArgs>? TrayIconClicked;
    public event EventHandler<EventArgs>? StartServiceRequested;
    public event EventHandler<EventArgs>? ExitRequested;
    
    /// <summary>
    /// Returns true only when the icon is created in this call. A timed-out wait starts the retry
    /// timer, but a failure inside CreateTrayIconAsync returns false without starting it.
    /// </summary>
    public async Task<bool> InitializeTrayIconAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            // 等待系统托盘准备就绪
            if (!await WaitForSystemTrayReadyAsync())
            {
                StartRetryTimer();
                return false;
            }
        }
        
        return await CreateTrayIconAsync();
    }
    
    private async Task<bool> WaitForSystemTrayReadyAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true; // 非Windows系统直接返回true
        }

        // 检查是否是开机启动
        bool isStartupLaunch = WindowsStartupHelper.IsLikelyStartupLaunch();
        // At 500 ms per check, a startup launch polls up to 120 times and a normal launch up to
        // 60.
        int maxWaitTime = isStartupLaunch ? 60000 : 30000;   // 开机启动最多等待60秒
        int elapsed = 0;
        
        while (elapsed < maxWaitTime)
        {
            if (IsSystemTrayReady())
            {
                // 系统托盘准备好后，开机启动时额外等待一段时间确保稳定
                await Task.Delay(isStartupLaunch ? 3000 : 1000); // 开机启动额外等待3秒
                return true;
            }
            
            await Task.Delay(500); // 每500ms检查一次
            // Only the delays are counted, so time spent inside IsSystemTrayReady makes the real
            // wait somewhat longer than maxWaitTime.
            elapsed += 500;
        }
        
        return false;
    }
    
    private bool IsSystemTrayReady()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        
        try
        {
            // 检查任务栏窗口是否存在
            var taskbarHwnd = FindWindow("Shell_TrayWnd", null);
            if (taskbarHwnd == IntPtr.Zero)
            {
                return false;
            }
            
            // 检查通知区域是否可用
            APPBARDATA abd = new APPBARDATA();
            // The shell call reads cbSize to know the structure size, so it must be set before the
            // call.
            abd.cbSize = Marshal.SizeOf(abd);
            var result = SHAppBarMessage(ABM_GETTASKBARPOS, ref abd);
            
            return result != IntPtr.Zero;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    private async Task<bool> CreateTrayIconAsync()
    {
        try
        {
            // InvokeAsync is awaited, so an exception thrown while building the icon reaches the
            // catch below and the method returns false.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                PrepareIcons();
                // An icon left by an earlier attempt that failed is taken down first.
                _trayIcon?.Dispose();
                _trayIcon = new TrayIcon();
                
                // 设置托盘图标
                var assemblyName = Assembly.GetEntryAssembly()?.GetName().Name ?? "Steamcommunity_302";
                // Windows loads the .ico asset, other platforms the PNG.
                var iconPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
                    ? $"avares://{assemblyName}/Assets/302_icon.ico"
                    : $"avares://{assemblyName}/Assets/logo_.png";
                var uri = new Uri(iconPath);
                try
                {
                    using var asset = Avalonia.Platform.AssetLoader.Open(uri);
                    _trayIcon.Icon = new WindowIcon(asset);
                }
                catch (Exception)
                {
                    // Fallback to hardcoded path
                    var hardcodedPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) 
                        ? "avares://Steamcommunity302/Assets/302_icon.ico"
                        : "avares://Steamcommunity302/Assets/logo_.png";
                    using var asset = Avalonia.Platform.AssetLoader.Open(new Uri(hardcodedPath));
                    _trayIcon.Icon = new WindowIcon(asset);
                }
                
                _trayIcon.ToolTipText = "Steamcommunity_302";
                _trayIcon.Clicked += OnTrayIconClicked;
                
                // Item order matters: UpdateServiceMenuItem expects the service item at index 1.
                var menu = new NativeMenu();
                
                // 显示UI菜单项
                var showMenuItem = new NativeMenuItem("显示UI");
                showMenuItem.Icon = _iconLogo;
                showMenuItem.Click += (s, e) => TrayIconClicked?.Invoke(this, EventArgs.Empty);
                
                // 启动服务菜单项
                var startMenuItem = new NativeMenuItem("启动服务");
                startMenuItem.Icon = _iconPlay;
                startMenuItem.Click += (s, e) => StartServiceRequested?.Invoke(this, EventArgs.Empty);
                
                // 退出菜单项
                var exitMenuItem = new NativeMenuItem("退出UI");
                exitMenuItem.Icon = _iconExit;
                exitMenuItem.Click += (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty);
                
                menu.Add(showMenuItem);
                menu.Add(startMenuItem);
                menu.Add(exitMenuItem);
                
                _trayIcon.Menu = menu;
                _trayIcon.IsVisible = true;

                // The platform icon is made only once the icon is in the application's tray icons.
                var icons = TrayIcon.GetIcons(Avalonia.Application.Current!) ?? new TrayIcons();
                icons.Add(_trayIcon);
                TrayIcon.SetIcons(Avalonia.Application.Current!, icons);
            });
            
            // Success stops the retry timer and resets the counter, so a successful timer tick
            // also ends retrying.
            _retryTimer?.Dispose();
            _retryTimer = null;
            _retryCount = 0;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Loads the logo, then renders the menu icons; any exception that escapes the inner fallback
    /// skips the remaining steps, leaving those bitmaps null.
    /// </summary>
    private void PrepareIcons()
    {
        try
        {
            // Bitmaps of an earlier attempt are released before they are made again.
            _iconLogo?.Dispose(); _iconPlay?.Dispose(); _iconStop?.Dispose(); _iconExit?.Dispose();
            var assemblyName = Assembly.GetEntryAssembly()?.GetName().Name ?? "Steamcommunity_302";
            var logoPath = $"avares://{assemblyName}/Assets/logo_.png"; 
            
            // Try to load standard logo
            try 
            {
                using var assetLogo = Avalonia.Platform.AssetLoader.Open(new Uri(logoPath));
                _iconLogo = new Bitmap(assetLogo);
            }
            catch 
            {
                 // Fallback to hardcoded
                using var fallback = Avalonia.Platform.AssetLoader.Open(new Uri("avares://Steamcommunity302/Assets/logo_.png"));
                _iconLogo = new Bitmap(fallback);
            }

            // Determine color for UI icons from App Resources (SukiPrimaryColor)
            Color menuIconColor = Colors.Red; // Fallback
            // The resource may be a boxed Color or a solid brush; any other value or a missing
            // resource keeps red.
            if (Avalonia.Application.Current is not null && 
                Avalonia.Application.Current.TryFindResource("SukiPrimaryColor", out var primaryColor))
            {
                // Value might be boxed Color or SolidColorBrush
                if (primaryColor is Color c) menuIconColor = c;
                else if (primaryColor is ISolidColorBrush bc) menuIconColor = bc.Color;
            }
                      
            // Create Menu Icons with dynamic color
            _iconPlay = CreateBitmapFromIcon("IconPlay", menuIconColor);
            // Not used when the menu is built; UpdateServiceMenuItem uses it when the service
            // item's text changes to the stop wording.
            _iconStop = CreateBitmapFromIcon("IconStop", menuIconColor);
            _iconExit = CreateBitmapFromIcon("IconLogout", menuIconColor);
        }
        catch (Exception)
        {
            // Ignore errors during icon preparation
        }
    }
    
    /// <summary>
    /// Renders a 24x24 bitmap at 96 DPI, so one device-independent unit equals one pixel. Returns
    /// null when there is no application, the key is missing, the resource is not a StreamGeometry,
    /// or rendering throws.
    /// </summary>
    private Bitmap? CreateBitmapFromIcon(string resourceKey, Color color)
    {
        try 
        {
            if (Avalonia.Application.Current is not null && 
                Avalonia.Application.Current.TryFindResource(resourceKey, out var resource) && 
                resource is StreamGeometry geometry)
            {
                var size = new Avalonia.Size(24, 24);
                
                var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new Avalonia.PixelSize(24, 24),
                    new Avalonia.Vector(96, 96)); // 96 DPI
                
                var path = new Path
                {
                    Data = geometry,
                    Fill = new SolidColorBrush(color, 1.0),
                    Width = 24,
                    Height = 24,
                    Stretch = Stretch.Uniform
                };
                
                // Layout runs before Render so the path has its 24x24 bounds and uniform stretch
                // when it is drawn.
                path.Measure(size);
                path.Arrange(new Avalonia.Rect(size));
                
                rtb.Render(path);
                
                return rtb;
            }
        }
        catch (Exception)
        {
            // Ignore
        }
        return null;
    }
    
    private void StartRetryTimer()
    {
        _retryTimer?.Dispose();
        // The first tick fires after 2000 ms and then every 2000 ms on a thread-pool thread; the
        // timer does not wait for the async callback, so a tick that meets a retry still running
        // is skipped.
        _retryTimer = new Timer(async _ =>
        {
            if (!_retryGate.Wait(0)) return;
            try { await RetryCreateTrayIcon(); }
            finally { _retryGate.Release(); }
        }, null, RETRY_INTERVAL_MS, RETRY_INTERVAL_MS);
    }
    
    private async Task RetryCreateTrayIcon()
    {
        // After ten ticks the timer is disposed and no icon is created.
        if (_retryCount >= MAX_RETRY_COUNT)
        {
            _retryTimer?.Dispose();
            _retryTimer = null;
            return;
        }
        
        // The count rises before the readiness check, so ticks where the tray is still not ready
        // use up attempts.
        _retryCount++;
        
        if (OperatingSystem.IsWindows() && !IsSystemTrayReady())
        {
            return;
        }
        
        await CreateTrayIconAsync();
    }
    
    private void OnTrayIconClicked(object? sender, EventArgs e)
    {
        TrayIconClicked?.Invoke(this, e);
    }
    
    /// <summary>
    /// Renames the item at index 1 and picks its icon by substring: text containing the start word
    /// gets the play icon, otherwise text containing the stop word gets the stop icon; the start
    /// word is checked first, and text with neither keeps the current icon.
    /// </summary>
    public void UpdateServiceMenuItem(string text)
    {
        var menu = _trayIcon?.Menu;
        if (menu != null && menu.Items.Count > 1)
        {
            if (menu.Items[1] is NativeMenuItem startMenuItem)
            {
                startMenuItem.Header = text;
                
                // 根据状态更新启动菜单图标
                if (text.Contains("启动"))
                {
                    startMenuItem.Icon = _iconPlay;
                }
                else if (text.Contains("停止"))
                {
                    startMenuItem.Icon = _iconStop;
                }
            }
        }
    }
    
    /// <summary>
    /// Hides the icon before disposing it so it leaves the tray at once.
    /// </summary>
    public void Dispose()
    {
        _retryTimer?.Dispose();
        
        if (_trayIcon != null)
        {
            _trayIcon.IsVisible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        // Dispose Bitmaps
        _iconLogo?.Dispose();
        _iconPlay?.Dispose();
        _iconStop?.Dispose();
        _iconExit?.Dispose();
    }
}
