/*
 * Builds the main window. It sizes itself by platform, hides Windows-only settings elsewhere,
 * swaps the settings page for an embedded text editor on request, and runs startup checks. The
 * constructor calls InitializeMainWindow before subscribing to Loaded, and all of that method up
 * to its first await runs inside the constructor, so _isDuplicateInstance is already set when
 * MainWindow_Loaded reads it. A non-duplicate start polls service status on a timer, loads the
 * log, verifies bundled files, handles elevation on macOS and then sets up the tray icon. Loaded
 * afterwards applies the autostart setting.
 */
using Avalonia.Controls;
using System.Threading.Tasks;
using System;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Interactivity;
using System.IO;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Avalonia.Data;
using System.IO.Compression;
using S302_CSHARP.Helpers;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using Avalonia.Input;
using Avalonia.Controls.Templates;

namespace S302_CSHARP
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        private TrayIconHelper trayIconHelper;
        private FileSystemWatcher logWatcher;

        private string _logPath;

        private string logPath
        {
            get
            {
                // The path is resolved through WorkingDirectoryHelper on the first read and cached
                // by ??=, so later reads return that same string without asking the helper again.
                return _logPath ??= WorkingDirectoryHelper.GetFilePath("S302.log");
            }
        }
        private string _lockFilePath;

        private string lockFilePath
        {
            get
            {
                // Same lazy, resolve-once pattern as logPath.
                return _lockFilePath ??= WorkingDirectoryHelper.GetFilePath("S302.lock");
            }
        }

        private Timer statusCheckTimer;
        private Timer delayedLogCheckTimer;

        private string Version;
        private string Version_Latest;
        private bool _isInitialized = false;

        // 提权尝试的命令行参数标记
        private const string ELEVATION_ATTEMPT_ARG = "--elevation-attempt";
        /// <summary>
        /// True from process start when the launcher passed the flag, so a relaunched copy knows a
        /// request was already made; RestartWithElevatedPermissions and RestartWithElevation also
        /// set it after they act.
        /// </summary>
        private bool HasElevationAttempted { get; set; } = Environment.GetCommandLineArgs().Contains(ELEVATION_ATTEMPT_ARG);

        // 执行单例保障或标记为重复进程
        private bool _isDuplicateInstance = false;

        private long _lastLogLength;
        /// <summary>
        /// A Decoder keeps an incomplete multi-byte sequence left at the end of one input and
        /// finishes it on the next call, so reusing this one instance across reads keeps a UTF-8
        /// character split between two reads intact.
        /// </summary>
        private readonly System.Text.Decoder _logDecoder = System.Text.Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Initial and maximum count of one, so at most one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _logReadLock = new SemaphoreSlim(1, 1);
        private DateTime? _backgroundEntryTime;
        private bool _isErrorDialogShowing;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        /// <summary>
        /// These wrap registered Avalonia properties, so XAML bindings against this window, which
        /// is its own DataContext, update when they are set.
        /// </summary>
        public bool IsNewVersionAvailable
        {
            get => GetValue(IsNewVersionAvailableProperty);
            set => SetValue(IsNewVersionAvailableProperty, value);
        }

        public string AboutHeaderText
        {
            get => GetValue(AboutHeaderTextProperty);
            set => SetValue(AboutHeaderTextProperty, value);
        }

        public string VersionDisplayText
        {
            get => GetValue(VersionDisplayTextProperty);
            set => SetValue(VersionDisplayTextProperty, value);
        }

        private DateTime _lastSaveToastTime = DateTime.MinValue;
        private bool _autoMinimizeToTray = true;
        /// <summary>
        /// Volatile so a write made on the UI thread by the PropertyChanged handler is seen by
        /// reads on other threads, such as the thread-pool status timer.
        /// </summary>
        private volatile bool _isWindowActive = true;
        private DateTime _suppressMinimizeUntil = DateTime.MinValue;

        public ISukiToastManager ToastManager { get; } = new SukiToastManager();
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

        private bool _logFileChanged = true;
        private System.Text.StringBuilder _fullLogContent = new System.Text.StringBuilder();

        public MainWindow()
        {
            InitializeComponent();

            // 根据操作系统类型设置窗口大小
            if (OperatingSystem.IsWindows())
            {
                // Windows 设置
                this.Width = 1000;
                this.Height = 700;
            }
            else
            {
                // Mac/Linux 设置
                this.Width = 1000;
                this.Height = 730;
            }
            // Makes the window its own binding source, so XAML bindings resolve against properties
            // such as VersionDisplayText and the toast and dialog managers.
            this.DataContext = this;

            // 初始化窗口状态
            _isWindowActive = IsVisible && WindowState != WindowState.Minimized;
            
            this.PropertyChanged += (s, e) =>
            {
                // Recomputed whenever either input changes: minimizing gives false, hiding the
                // window gives false, and restoring a visible window gives true.
                if (e.Property == Window.WindowStateProperty || e.Property == Visual.IsVisibleProperty)
                {
                    _isWindowActive = IsVisible && WindowState != WindowState.Minimized;
                }
            };

            // 窗口显示时读取日志
            InitializeMainWindow();
            
            // 添加窗口加载完成事件处理
            this.Loaded += MainWindow_Loaded;
            // 非 Windows 系统隐藏 Windows 专属选项
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var sideMenu = this.FindControl<SukiUI.Controls.SukiSideMenu>("SideMenu");
                var autorunGuiRadioButton = this.FindControl<RadioButton>("autorunGuiRadioButton");
                var autostartCheckBox = this.FindControl<ToggleSwitch>("autostartCheckBox");
                
                // FindControl returns null when no element has that name, so each lookup is
                // checked before use.
                if (autorunGuiRadioButton != null) 
                    autorunGuiRadioButton.IsVisible = false;
                if (autostartCheckBox != null) 
                    autostartCheckBox.IsEnabled = false;

                // 隐藏一键最小化到系统托盘相关设置
                var autoMinimizeToTrayGrid = this.FindControl<Grid>("AutoMinimizeToTrayGrid");
                if (autoMinimizeToTrayGrid != null) 
                    autoMinimizeToTrayGrid.IsVisible = false;
                var autoMinimizeToTraySeparator = this.FindControl<Border>("AutoMinimizeToTraySeparator");
                if (autoMinimizeToTraySeparator != null) 
                    autoMinimizeToTraySeparator.IsVisible = false;
                
                // 隐藏自动注入系统代理设置
                var autoModifyProxyGrid = this.FindControl<Grid>("AutoModifyProxyGrid");
                if (autoModifyProxyGrid != null) 
                    autoModifyProxyGrid.IsVisible = false;
                var autoModifyProxySeparator = this.FindControl<Border>("AutoModifyProxySeparator");
                if (autoModifyProxySeparator != null) 
                    autoModifyProxySeparator.IsVisible = false;
            }

            
            LoadRules();
            
            // The editor and SettingsScrollViewer share one area and only one is visible at a
            // time; closing the editor hides it and shows the settings again.
            var editor = this.FindControl<SimpleTextEditor>("CustomFileEditor");
            if (editor != null) {
                editor.CloseRequested += (s, e) => {
                    editor.IsVisible = false;
                    var settingsScrollViewer = this.FindControl<ScrollViewer>("SettingsScrollViewer");
                    if (settingsScrollViewer != null) {
                        settingsScrollViewer.IsVisible = true;
                    }
                };
            }
        }

        private void EditDnsHostsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenEditor("dns_hosts.txt", "自定义DNS重定向 (dns_hosts.txt)");
        }

        private void EditDnsBlacklistButton_Click(object sender, RoutedEventArgs e)
        {
             OpenEditor("dns_blacklist.txt", "DNS重定向域名黑名单 (dns_blacklist.txt)");
        }
        private void EditPacUserButton_Click(object sender, RoutedEventArgs e)
        {
            // Makes sure the PAC user file exists before the editor loads it.
            CheckAndCreatePacUserFile();
            OpenEditor("pac_user.txt", "PAC用户规则 (pac_user.txt)");
        }

        private void OpenEditor(string fileName, string title)
        {
            var editor = this.FindControl<SimpleTextEditor>("CustomFileEditor");
            var scrollViewer = this.FindControl<ScrollViewer>("SettingsScrollViewer");
            
            // If either control is missing, nothing happens; otherwise the file path is resolved
            // the same way as the log and lock files.
            if (editor != null && scrollViewer != null) {
                var filePath = WorkingDirectoryHelper.GetFilePath(fileName);
                editor.LoadFile(filePath, title);
                scrollViewer.IsVisible = false;
                editor.IsVisible = true;
            }
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 如果检测到是重复启动实例，则显示倒计时后退出
            if (_isDuplicateInstance)
            {
                // A duplicate gets the countdown dialog only on Windows; on other platforms the
                // handler just returns with no further startup work.
                if (OperatingSystem.IsWindows())
                {
                    await Task.Delay(200); // 小延迟确保窗口相应
                    await ShowCountdownExitDialogAsync();
                }
                return;
            }

            // Any exception from the delay, the INI read or the service start is swallowed, so
            // startup carries on silently.
            try
            {
                // 根据Windows版本选择托盘图标初始化时机
                await Task.Delay(WindowsStartupHelper.GetRecommendedTrayIconDelay());
                
                // 原子级开机自启强制启动逻辑
                if (IniParser.ini_load(WorkingDirectoryHelper.GetFilePath("S302.ini"), "Setting", "autostart") == "1")
                {
                    // Checked first so a service already running is not started twice; the click
                    // handler is invoked directly with a null sender.
                    if (!IsServiceRunning())
                        OnStartServiceClick(null, new RoutedEventArgs());
                }
                
                // 其余启动任务（日志监控、更新检查等）已经在 InitializeMainWindow 中完成
            }
            catch (Exception)
            {
            }
        }

        // 检查是否已具有所需权限
        private static bool IsRunningWithRequiredPermissions()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // 检查是否以管理员权限运行
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // 检查是否以root权限运行
                var userName = Environment.UserName;
                return userName == "root";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux平台默认返回true，因为设备可能是以root运行的，但是SteamOS等Linux发行版并非如此
                return true;
            }
            else
            {
                // 未知平台，默认返回false
                return false;
            }
        }

        // 重新启动应用程序并提升权限
        private async void RestartWithElevatedPermissions()
        {
            // 只处理macOS平台的权限检查
            if (OperatingSystem.IsMacOS() && !HasFullDiskAccess())
            {
                // 弹出授权窗口
                var result = await MessageBoxManager.GetMessageBoxStandard(
                    "授予完全磁盘访问权限",
                    "请进入系统设置 > 隐私与安全性 > 完全磁盘访问权限，\n找到 Steamcommunity_302，开启开关并授权。\n\n授权后请点击‘确定’自动重启程序。",
                    ButtonEnum.OkCancel,
                    MsBox.Avalonia.Enums.Icon.Info).ShowAsync();
                // Cancel skips opening the settings pane, and either way execution falls through
                // to the platform branches below.
                if (result == ButtonResult.Ok)
                {
                    RequestFullDiskAccess();
                }
            }

        // Set true only when RestartWithElevation made a request; the three-way check at the end
        // turns it into exit or continue.
        bool hasElevated = false;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))

            {

                // Windows平台：使用runas动词以管理员权限重启

                if (IsRunningWithRequiredPermissions())

                {

                    // Marked as attempted even though no relaunch happened, so this process counts
                    // as having already gone through elevation.
                    HasElevationAttempted = true;

                    // 已经有管理员权限，执行完整的启动流程

                    await InitializeTrayIconAsync();

                    return;

                }

                // On a first run this returns true and the process later exits; in a copy started
                // with the flag it returns false, and since HasElevationAttempted is then true and
                // the copy still lacks admin rights, it exits too.
                hasElevated = RestartWithElevation(true);

            }

            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))

            {

                // macOS平台：使用sudo提升权限

                hasElevated = RestartWithElevation(true);

            }

            

            // Worked cases: Linux enters neither platform branch, passes the permission test and
            // falls to the second branch to set up the tray; a macOS copy launched with the flag
            // and still not root exits here.
            if (!hasElevated && !IsRunningWithRequiredPermissions() && HasElevationAttempted)

            {

                // 只有在已经尝试过提权但仍然没有权限时才退出

                Environment.Exit(0);

            }

            else if (!hasElevated)

            {

                // 如果是第一次尝试提权，则继续运行（这样系统才会弹出UAC提示）

                // 对于某些系统，需要应用程序本身尝试以较高权限重启

                await InitializeTrayIconAsync();

            }

            else if (hasElevated)

            {

                // 提权成功，退出当前进程

                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Starts an elevated copy through RequestElevation and returns true; returns false when
        /// no elevation is wanted or this process is already such a copy.
        /// </summary>
        private bool RestartWithElevation(bool requireElevation)
        {
            // Reading the arguments rather than HasElevationAttempted means a copy that was itself
            // launched with the flag never requests again, which stops a relaunch loop; passing
            // false lets a caller skip the request entirely.
            if (!requireElevation || Environment.GetCommandLineArgs().Contains(ELEVATION_ATTEMPT_ARG)) return false;
            RequestElevation();
            HasElevationAttempted = true;
            return true;
        }

        public static bool HasFullDiskAccess()
        {
            // Other platforms are treated as having access.
            if (!OperatingSystem.IsMacOS())
                return true;
            try
            {
                // Locations that may be protected are probed one by one; any that do not exist are
                // skipped, so a missing folder never counts as denial.
                var testPaths = new[] {
                    "/Library/Application Support",
                    "/Users/Shared",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Messages"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Mail"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Calendar")
                };
                foreach (var path in testPaths)
                {
                    if (Directory.Exists(path))
                    {
                        // Listing files and folders and reading one byte of the first file each
                        // throw when access is denied; the results are discarded because only the
                        // throw matters.
                        var files = Directory.GetFiles(path);
                        Directory.GetDirectories(path);
                        if (files.Length > 0)
                        {
                            using var fs = File.OpenRead(files[0]);
                            var b = new byte[1];
                            fs.Read(b, 0, 1);
                        }
                    }
                }
                // 检查能否遍历/Users目录
                if (Directory.Exists("/System/Volumes/Data/Users"))
                {
                    Directory.GetDirectories("/System/Volumes/Data/Users");
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                // Any failure, not only access denial, is reported as no access.
                return false;
            }
        }

        public static void RequestFullDiskAccess()
        {
            if (!OperatingSystem.IsMacOS())
                return;
            // Starts the open command with a settings URL and returns at once, without waiting for
            // it or keeping the Process.
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                Arguments = "x-apple.systempreferences:com.apple.preference.security?Privacy_AllFiles"
            });
        }

        private async void InitializeMainWindow()
        {
            // 单实例保底检查
            bool isSingleInstance = SingleInstanceHelper.TryStart("Steamcommunity_302_SingleInstance");
            
            // On false, this process only brings other copies of the same executable to the front
            // and stops, skipping the timer, log, file checks and tray setup below.
            if (!isSingleInstance)
            {
                _isDuplicateInstance = true;
                // Processes are matched by the current executable's file name without extension,
                // and its own Id is skipped, so only the other copies are restored and focused.
                var processes = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath));

                foreach (var process in processes)
                {
                    // A failure on one process, such as one that has already exited, is ignored so
                    // the rest are still tried.
                    try
                    {
                        if (process.Id != Environment.ProcessId)
                        {
                            ShowWindow(process.MainWindowHandle, 9);
                            SingleInstanceHelper.Win32Helper.SetForegroundWindow(process.MainWindowHandle);
                        }
                    }
                    catch { }
                }
                return;
            }

            // The hard-coded version feeds the title, the bound VersionDisplayText and the
            // VersionText block directly.
            Version = "14.0.02";
            this.Title = $"Steamcommunity 302 Ver.{Version}";
            VersionDisplayText = $"Ver.{Version}";

            var versionText = this.FindControl<TextBlock>("VersionText");
            if (versionText != null)
            {
                versionText.Text = $"Ver.{Version}";
            }

            // Polls service status every 2000 ms from one period on, since the direct call below
            // does the first check: two checks at once would both open the lock file, and the one
            // that fails would read as running. The callback runs on a thread-pool thread, so
            // anything it changes in the UI has to be marshalled back.
            statusCheckTimer = new Timer(CheckServiceStatus, null, 2000, 2000);
            CheckServiceStatus(null); // 执行一次状态检查

            UpdateLogContent();

            // Done here as well as before editing, so the PAC user file exists from startup.
            CheckAndCreatePacUserFile();

            var requiredFiles = new[] { "S302_rules.ini", "steamcommunity_302.cli", "steamcommunity_302.caddy" };
            // Required files are looked up next to the executable via
            // AppDomain.CurrentDomain.BaseDirectory, not through WorkingDirectoryHelper.
            var missingFiles = requiredFiles.Where(file => 
                !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file))).ToList();

            if (missingFiles.Any())
            {
                var messageBox = MessageBoxManager.GetMessageBoxStandard(
                    "错误",
                    $"缺少必需文件:\n{string.Join("\n", missingFiles)}\n\n程序将退出。",
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Error);
                
                // Waits for the user to dismiss the dialog, which lists one missing name per line,
                // then exits with code 1.
                await messageBox.ShowAsync();
                Environment.Exit(1);
            }

            // On macOS without root, RestartWithElevatedPermissions takes over, and tray setup
            // happens there only on its continue path; the configuration sync runs only once root
            // is present.
            if (OperatingSystem.IsMacOS())
            {
                // 检查并提升权限
                if (!IsRunningWithRequiredPermissions())
                {
                    RestartWithElevatedPermissions();
                    return;
                }
                ConfigurationSyncHelper.SyncConfigurationFiles();
            }

            // Reached on every non-macOS platform, and on macOS running as root, once the file
            // check passes.
            await InitializeTrayIconAsync();
        }
    }
}
