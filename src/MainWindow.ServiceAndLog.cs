/*
 * Runs the window's control of the backend service, the tray icon and the live log view. Requests
 * reach the backend through files in the working directory: S302.exit receives a request code,
 * S302.run carries a start marker, and a lock file that cannot be opened exclusively means the
 * service runs. CheckServiceStatus turns that state into the start/stop button label, which
 * OnStartServiceClick later reads back to choose between starting and stopping. The log is read in
 * steps by byte offset into _fullLogContent, with a file watcher flagging changes. Each new chunk
 * is scanned for a critical-error marker before the text box is refreshed.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using SukiUI;
using SukiUI.Controls;
using SukiUI.Toasts;
using SukiUI.Dialogs;
using S302_CSHARP.Helpers;
using System.Linq;
using System.Text;

namespace S302_CSHARP
{
    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        /// Subscribes the window to the helper's three events before initializing it. It then runs
        /// the initialization on the thread pool without awaiting it, so this method returns at
        /// once however slow the tray is.
        /// </summary>
        private async Task InitializeTrayIconAsync()
        {
            // 初始化托盘图标
            trayIconHelper = new TrayIconHelper();
            trayIconHelper.TrayIconClicked += TrayIcon_Clicked;
            // Routes the tray's start request through the same handler as the button; a null
            // sender is fine because OnStartServiceClick looks the button up by name.
            trayIconHelper.StartServiceRequested += (s, e) => OnStartServiceClick(null, new RoutedEventArgs());
            trayIconHelper.ExitRequested += (s, e) => CleanupAndExit();

            // 使用异步方式初始化托盘图标，避免阻塞UI线程
            _ = Task.Run(async () =>
            {
                // Runs on a thread-pool thread; a false result only matters when the launch looks
                // like an automatic startup one.
                bool success = await trayIconHelper.InitializeTrayIconAsync();
                
                // 如果是开机自启动且托盘初始化失败，显示气泡通知
                if (!success && WindowsStartupHelper.IsLikelyStartupLaunch())
                {
                    // When tray setup succeeded, or the launch was manual, no balloon is shown at
                    // all.
                    await Task.Delay(5000); // 等待更长时间，让系统完全准备好
                    NotificationHelper.ShowNotification("Steamcommunity 302", "程序已启动，托盘图标正在初始化中...");
                }
            });
        }

        private void TrayIcon_Clicked(object? sender, EventArgs e)
        {
            // Posting to the dispatcher lets this handler be raised from any thread, since window
            // calls must run on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // A hidden window (closed to tray) must be shown first; in both branches it is
                // then restored from minimized and brought to front.
                if (!IsVisible)
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                }
                else
                {
                    WindowState = WindowState.Normal;
                    Activate();
                }
            });
        }

        /// <summary>
        /// Chooses between hide-to-tray and a real exit by the close reason.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // 在Linux系统中让程序直接退出
            if (OperatingSystem.IsLinux())
            {
                // On Linux the process ends here, so neither hiding nor CleanupAndExit runs.
                Environment.Exit(0);
            }

            // 如果是用户点击关闭按钮，则最小化到托盘
            if (e.CloseReason == WindowCloseReason.WindowClosing)
            {
                // Cancelling keeps the window alive, so the tray click can show it again later.
                e.Cancel = true;
                Hide();
                return;
            }

            // 其他情况直接退出
            CleanupAndExit();
        }

        /// <summary>
        /// Exits the whole process on a pointer press, optionally force-killing the backend first.
        /// </summary>
        private void Close_Window(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // 如果开启了退出时同步后台
            if (this.FindControl<ToggleSwitch>("syncExitBackendCheckBox")?.IsChecked == true)
            {
                // Blocks until the force stop finishes; StopExistingProcessesAsync uses
                // ConfigureAwait(false), so its continuations do not need the UI thread that this
                // call is blocking.
                StopExistingProcessesAsync(true).Wait();
            }
            Environment.Exit(0);
        }

        private void AboutClick(object sender, RoutedEventArgs e)
        {
            Open_Urls("https://www.project-site.example/blog");
        }

        private void OpenDonateUrl_Clicked(object sender, RoutedEventArgs e)
        {
            // 在浏览器中打开捐赠链接
            Open_Urls("https://www.project-site.example/blog/donate/");
        }

        private void OpenUpdateUrl_Click(object sender, RoutedEventArgs e)
        {
            Open_Urls("https://www.project-site.example/blog/18682");
        }

        private void OpenUrl_Click(object? sender, RoutedEventArgs e)
        {
            // Buttons carry their target in CommandParameter; a sender that is not a Button, or a
            // parameter that is not a string, opens nothing.
            if (sender is Button button && button.CommandParameter is string url)
            {
                Open_Urls(url);
            }
        }
        
        /// <summary>
        /// Reads service state on the calling thread, since IsServiceRunning only touches files. It
        /// then posts the label, icon, reload visibility, tray text and CDN enablement to the UI
        /// thread together.
        /// </summary>
        private void CheckServiceStatus(object? state)
        {
            bool isServiceRunning = IsServiceRunning();

            Dispatcher.UIThread.Post(() =>
            {
                // OnStartServiceClick looks for the start word in this label to pick its branch,
                // so the stop label must not contain that word.
                string newText = isServiceRunning ? "停止服务" : "启动服务";
                // 更新按钮内容
                var startServiceButton = this.FindControl<Button>("StartServiceButton");
                if (startServiceButton != null)
                {
                    // Expects the button content to be a StackPanel holding an icon and then a
                    // text; any other layout leaves the button unchanged.
                    if (startServiceButton.Content is StackPanel panel && panel.Children.Count > 1)
                    {
                        if (panel.Children[1] is TextBlock textBlock)
                        {
                            textBlock.Text = newText;

                            // 更新图标
                            if (panel.Children[0] is PathIcon icon)
                            {
                                // Stop icon while running, play icon otherwise, both taken from
                                // application resources.
                                icon.Data = isServiceRunning ?
                                    (StreamGeometry)Avalonia.Application.Current!.FindResource("IconStop")! :
                                    (StreamGeometry)Avalonia.Application.Current!.FindResource("IconPlay")!;
                            }
                        }
                    }
                }
                
                // 更新重载按钮可见性
                if (isServiceRunning)
                {
                    // Reload is shown only while the service runs and is hidden otherwise.
                    var reloadButton = this.FindControl<Button>("ReloadServiceButton");
                    if (reloadButton != null)
                    {
                        reloadButton.IsVisible = true;
                    }
                }
                else
                {
                    var reloadButton = this.FindControl<Button>("ReloadServiceButton");
                    if (reloadButton != null)
                    {
                        reloadButton.IsVisible = false;
                    }
                }

                // 更新托盘菜单
                trayIconHelper?.UpdateServiceMenuItem(newText);
                
                // 更新CDN优选按钮可见性 - 只有服务运行时才可用
                var cdnButton = this.FindControl<Button>("RefreshCDNButton");
                if (cdnButton != null)
                {
                    cdnButton.IsEnabled = isServiceRunning;
                }
            });
        }

        /// <summary>
        /// Asks for a reload by writing 2 into S302.exit. The two-second delay keeps the reload
        /// button disabled at least that long after a successful write.
        /// </summary>
        private async void OnReloadServiceClick(object? sender, RoutedEventArgs e)
        {
            var reloadButton = this.FindControl<Button>("ReloadServiceButton");
            if (reloadButton != null)
            {
                // Disabled for the whole request; the finally block re-enables it even when the
                // write throws.
                reloadButton.IsEnabled = false;
            }
            
            try
            {
                await File.WriteAllTextAsync(WorkingDirectoryHelper.GetFilePath("S302.exit"), "2");
                // Sets _suppressMinimizeUntil ten seconds ahead; it is reached only after the
                // write succeeds, because a failed write jumps straight to the error toast.
                _suppressMinimizeUntil = DateTime.Now.AddSeconds(10);
                ToastManager.CreateToast().WithTitle("请求已发送")
                    .WithContent("正在重载服务...详细进度请查看日志")
                    .Dismiss().ByClicking()
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(5))
                    .Queue();
                await Task.Delay(2000);
            }
            catch (Exception ex)
            {
                ToastManager.CreateToast().WithTitle("重载失败")
                    .WithContent(ex.Message)
                    .OfType(NotificationType.Error)
                    .Dismiss().ByClicking()
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(4))
                    .Queue();
            }
            finally
            {
                if (reloadButton != null)
                {
                    reloadButton.IsEnabled = true;
                }
            }
        }
        
        
        /// <summary>
        /// Requests a CDN speed retest with code 3 in S302.exit, and refuses when the service is
        /// not running.
        /// </summary>
        private async void OnRefreshCDNClick(object? sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                btn.IsEnabled = false;
            }
            
            try
            {
                // 检查服务是否运行
                if (!IsServiceRunning())
                {
                    ToastManager.CreateToast().WithTitle("操作无效")
                        .WithContent("请先启动服务")
                        .OfType(NotificationType.Warning)
                        .Dismiss().ByClicking()
                        .Dismiss()
                        .After(TimeSpan.FromSeconds(2))
                        .Queue();
                    // Returning here still runs the finally block, which re-enables the button
                    // only if the service is running.
                    return;
                }

                await File.WriteAllTextAsync(WorkingDirectoryHelper.GetFilePath("S302.exit"), "3");
                ToastManager.CreateToast().WithTitle("请求已发送")
                    .WithContent("正在重新进行CDN优选测速...详细进度请查看日志")
                    .Dismiss().ByClicking()
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(6))
                    .Queue();
                await Task.Delay(2000);
            }
            catch (Exception ex)
            {
                ToastManager.CreateToast().WithTitle("操作失败")
                    .WithContent(ex.Message)
                    .OfType(NotificationType.Error)
                    .Dismiss().ByClicking()
                    .Dismiss()
                    .After(TimeSpan.FromSeconds(4))
                    .Queue();
            }
            finally
            {
                if (btn != null)
                {
                    // Enablement follows the service state rather than going back to true,
                    // matching what CheckServiceStatus sets.
                    btn.IsEnabled = IsServiceRunning();
                }
            }
        }

        /// <summary>
        /// Answers whether the backend runs, and as a side effect consumes the start marker.
        /// </summary>
        private bool IsServiceRunning()
        {
            // 1. 检查运行成功标记文件
            var runFilePath = WorkingDirectoryHelper.GetFilePath("S302.run");
            if (File.Exists(runFilePath))
            {
                try
                {
                    string content = File.ReadAllText(runFilePath).Trim();
                    if (content == "1")
                    {
                        // The marker is deleted before S302_RUN_OK is called, so a given "1" in
                        // S302.run triggers that call once. If the read or delete throws, the
                        // error is swallowed and the marker stays for the next check.
                        File.Delete(runFilePath);
                        S302_RUN_OK();
                    }
                }
                catch
                {
                    // 忽略读取错误
                }
            }

            // 2. 检查锁文件占用状态
            if (!File.Exists(lockFilePath))
                return false;

            try
            {
                // FileShare.None succeeds only if no other handle is open on the lock file;
                // success counts as stopped, and the stream closes at once.
                using var fs = new FileStream(lockFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                // A sharing violation surfaces as IOException and counts as running; other
                // failures, such as access denial, count as not running.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts or stops the backend depending on the current button label. Both buttons stay
        /// disabled for the whole operation and are re-enabled one second after it ends.
        /// </summary>
        private async void OnStartServiceClick(object? sender, RoutedEventArgs e)
        {
            var startServiceButton = this.FindControl<Button>("StartServiceButton");
            if (startServiceButton == null) return;

            // 获取重载按钮
            var reloadButton = this.FindControl<Button>("ReloadServiceButton");
            
            // Disable the button while the operation is in progress
            startServiceButton.IsEnabled = false;
            if (reloadButton != null)
            {
                reloadButton.IsEnabled = false;
            }
            
            // 获取按钮中的文本
            string buttonText = "";
            if (startServiceButton.Content is StackPanel panel && panel.Children.Count > 1)
            {
                if (panel.Children[1] is TextBlock textBlock)
                {
                    buttonText = textBlock.Text ?? "";
                }
            }

            // A label holding the start word means start; anything else, including an empty label
            // from an unexpected layout, takes the stop branch.
            if (buttonText.Contains("启动"))
            {
                // 检查ini文件是否存在
                if (!File.Exists(WorkingDirectoryHelper.GetFilePath("S302.ini")))
                {
                    // Without S302.ini there is nothing to start. This early return re-enables
                    // both buttons itself, because it skips the common tail.
                    ToastManager.CreateToast().WithTitle("错误")
                        .WithContent("请先打勾需要的[服务]并保存设置后再启动服务")
                        .OfType(NotificationType.Error)
                        .Dismiss().ByClicking()
                        .Dismiss()
                        .After(TimeSpan.FromSeconds(4))
                        .Queue();
                    await Task.Delay(1000);
                    startServiceButton.IsEnabled = true;
                    if (reloadButton != null)
                    {
                        reloadButton.IsEnabled = true;
                    }
                    return;
                }

                try
                {
                    // Clears any leftover backend first, then waits half a second before the
                    // process list is checked.
                    await StopExistingProcessesAsync();
                    await Task.Delay(500);

                    // Names are lower-cased before comparing, so any casing of either backend name
                    // counts as a conflict.
                    var processes = Process.GetProcesses()
                        .Where(p => p.ProcessName.ToLower() == "steamcommunity_302.caddy" || 
                                  p.ProcessName.ToLower() == "steamcommunity_302.cli")
                        .ToList();

                    // Processes that survive the stop block the start; the user is told how to end
                    // them on the current OS and the start is abandoned.
                    if (processes.Any())
                    {
                        string prompt = "";
                        if (OperatingSystem.IsWindows())
                        {
                            prompt = "您可以通过任务管理器(Ctrl+Shift+Esc)->详细信息\n找到并结束这些进程。";
                        }
                        else if (OperatingSystem.IsMacOS())
                        {
                            prompt = "您可以通过活动监视器(Applications->Utilities->Activity Monitor)\n或终端执行 'pkill -f steamcommunity_302' 来结束这些进程。";
                        }
                        else
                        {
                            prompt = "您可以通过终端执行 'pkill -f steamcommunity_302' 或\n'sudo killall steamcommunity_302.cli' 来结束这些进程。";
                        }
                        
                        var messageContent = new TextBlock
                        {
                            Text = "后端进程无法正常结束，请手动结束以下进程后重试：\n\n" +
                                  "• steamcommunity_302.caddy\n" +
                                  "• steamcommunity_302.cli\n\n" +
                                  prompt,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 400
                        };
                        
                        DialogManager.CreateDialog()
                            .WithTitle("⚠️ 进程冲突")
                            .WithContent(messageContent)
                            .WithActionButton("知道了", _ => { }, true)
                            .TryShow();
                        
                        await Task.Delay(1000);
                        startServiceButton.IsEnabled = true;
                        if (reloadButton != null)
                        {
                            reloadButton.IsEnabled = true;
                        }
                        return;
                    }

                    if (OperatingSystem.IsWindows())
                    {
                        // On Windows the CLI is started directly from the application folder with
                        // no window, while its working directory comes from
                        // WorkingDirectoryHelper.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.cli"),
                            Arguments = "run",
                            WorkingDirectory = WorkingDirectoryHelper.WorkingDirectory,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });
                    }
                    else if (OperatingSystem.IsMacOS())
                    {
                        // macOS 需要确保二进制文件有执行权限
                        Process.Start("chmod", $"+x \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.cli")}\"").WaitForExit();
                        // Each chmod is waited for and followed by a short pause, so both binaries
                        // are executable before sudo runs the CLI.
                        Process.Start("chmod", $"+x \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.caddy")}\"").WaitForExit();
                        await Task.Delay(200);
                        
                        // macOS 也直接使用 sudo
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "sudo",
                            Arguments = $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.cli")}\" run",
                            WorkingDirectory = WorkingDirectoryHelper.WorkingDirectory,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });
                    }
                    else
                    {
                        // Linux: 先确保二进制文件有执行权限，然后直接使用sudo启动
                        Process.Start("chmod", $"+x \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.cli")}\"").WaitForExit();
                        Process.Start("chmod", $"+x \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.caddy")}\"").WaitForExit();
                        // The Linux launch wraps the CLI in setsid under sudo, so the backend
                        // starts in its own session.
                        await Task.Delay(200);
                        
                        // 直接使用 sudo 启动，通过 setsid 脱离当前进程组，确保程序退出后 sudo 依然存在
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "sudo",
                            Arguments = $"setsid \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steamcommunity_302.cli")}\" run",
                            WorkingDirectory = WorkingDirectoryHelper.WorkingDirectory,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });
                    }
                    // check_version runs as soon as the launch has been issued, not after the
                    // backend is confirmed up.
                    check_version();
                    // 启动日志更新任务
                    _ = Task.Run(async () =>
                    {
                        // Polls the log every 500 ms for 30 seconds on the thread pool, so startup
                        // output appears without watcher events; this loop is not awaited.
                        var startTime = DateTime.Now;
                        while ((DateTime.Now - startTime).TotalSeconds <= 30)
                        {
                            await UpdateLogContent();
                            await Task.Delay(500);
                        }
                    });
                    
                    // 如果配置了自动最小化到托盘，且是Windows系统，启动成功后自动最小化到系统托盘
                    if (OperatingSystem.IsWindows() && _autoMinimizeToTray)
                    {
                        // Hiding after start applies only on Windows with _autoMinimizeToTray set.
                        await Task.Delay(500); // 等待进程启动和检测
                        Hide();
                    }
                }
                catch (Exception ex)
                {
                    ToastManager.CreateToast().WithTitle("启动失败")
                        .WithContent(ex.Message)
                        .OfType(NotificationType.Error)
                        .Dismiss().ByClicking()
                        .Dismiss()
                        .After(TimeSpan.FromSeconds(4))
                        .Queue();
                }
            }
            else
            {
                try
                {
                    await StopExistingProcessesAsync();
                    
                    // After stopping, the log is read at 0, 0.5, 1, 1.5 and 2 seconds, about five
                    // reads, so shutdown lines show.
                    var startTime = DateTime.Now;
                    while ((DateTime.Now - startTime).TotalSeconds <= 2)
                    {
                        await UpdateLogContent();
                        await Task.Delay(500);
                    }
                }
                catch (Exception ex)
                {
                    ToastManager.CreateToast().WithTitle("停止失败")
                        .WithContent(ex.Message)
                        .OfType(NotificationType.Error)
                        .Dismiss().ByClicking()
                        .Dismiss()
                        .After(TimeSpan.FromSeconds(4))
                        .Queue();
                }
            }
            
            // Common tail for both branches, also reached after a caught exception.
            await Task.Delay(1000);
            startServiceButton.IsEnabled = true;
            if (reloadButton != null)
            {
                reloadButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Writes 1 into S302.exit, then ends every process with either backend name, either
        /// politely or by force.
        /// </summary>
        private async Task StopExistingProcessesAsync(bool force = false)
        {
            // 写入退出文件
            await File.WriteAllTextAsync(WorkingDirectoryHelper.GetFilePath("S302.exit"), "1").ConfigureAwait(false);
            
            // 强制结束进程
            string[] processNames = ["steamcommunity_302.caddy", "steamcommunity_302.cli"];
            foreach (var processName in processNames)
            {
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    try
                    {
                        // With force each process is killed at once; otherwise it gets
                        // CloseMainWindow and three seconds to exit before being killed.
                        if (force)
                        {
                            process.Kill();
                        }
                        else
                        {
                            process.CloseMainWindow();
                            // WaitForExit(3000) blocks, so it runs on the thread pool; false means
                            // the process is still alive.
                            if (!await Task.Run(() => process.WaitForExit(3000)).ConfigureAwait(false))
                            {
                                process.Kill();
                                await process.WaitForExitAsync().ConfigureAwait(false);
                            }
                        }
                    }
                    catch
                    {
                         // 忽略单个进程结束失败
                    }
                }
            }
        }


        

        /// <summary>
        /// Creates the watcher once; a call while it exists does nothing, and a missing log
        /// directory leaves it null so a later call can try again.
        /// </summary>
        private void InitLogWatcher()
        {
            if (logWatcher != null) return;
            
            try
            {
                var logDir = Path.GetDirectoryName(logPath);
                if (logDir != null && Directory.Exists(logDir))
                {
                    // Watches only S302.log. The handlers just set _logFileChanged, which
                    // DoUpdateLogContent reads and clears, so no file reading happens on watcher
                    // threads.
                    logWatcher = new FileSystemWatcher(logDir, "S302.log");
                    logWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                    
                    logWatcher.Changed += (s, e) => { _logFileChanged = true; };
                    logWatcher.Created += (s, e) => { _logFileChanged = true; };
                    logWatcher.Deleted += (s, e) => { _logFileChanged = true; };
                    logWatcher.Renamed += (s, e) => { _logFileChanged = true; };
                    
                    logWatcher.EnableRaisingEvents = true;
                }
            }
            catch
            {
                // 忽略初始化错误
            }
        }

        /// <summary>
        /// Stops and releases the watcher and nulls the field so that InitLogWatcher can build a
        /// new one.
        /// </summary>
        private void DisableLogWatcher()
        {
            if (logWatcher != null)
            {
                logWatcher.EnableRaisingEvents = false;
                logWatcher.Dispose();
                logWatcher = null;
            }
        }

        /// <summary>
        /// Makes sure the log is followed, then reads what is new in it.
        /// </summary>
        private async Task UpdateLogContent()
        {
            await StartLogWatcherAsync();
            await DoUpdateLogContent();
        }

        private async Task DoUpdateLogContent()
        {
            // Callers run at once (start-up, the poll timer, the loop after a start); one read at a
            // time keeps two of them from appending the same bytes after the same _lastLogLength.
            await _logReadLock.WaitAsync();
            // While the window is inactive, reads go on for 30 seconds, timed from the first read
            // seen while inactive. After that every call returns early until the window is active
            // again, which clears the timestamp.
            try
            {
                // 如果窗口不是激活状态
                if (!_isWindowActive)
                {
                    // 记录进入后台的时间
                    if (!_backgroundEntryTime.HasValue)
                    {
                        _backgroundEntryTime = DateTime.Now;
                    }
                    
                    // 如果已经后台超过30秒，则停止更新
                    if ((DateTime.Now - _backgroundEntryTime.Value).TotalSeconds > 30)
                    {
                        return;
                    }
                }
                else
                {
                    _backgroundEntryTime = null;
                }

                // A missing log leaves the offset and cache untouched.
                var fileInfo = new FileInfo(logPath);
                if (!fileInfo.Exists) 
                {
                    return;
                }
                
                // 如果文件大小没有变化且没有通过Watcher标记更新，直接返回
                if (!_logFileChanged && fileInfo.Length == _lastLogLength)
                {
                    return;
                }
                
                // The watcher flag forces a read even when the length is unchanged. Clearing it
                // before the read means a change during this read sets it again for the next call.
                _logFileChanged = false; // 重置标记

                // 如果文件大小变小了（例如日志被清理），重置读取进度
                if (fileInfo.Length < _lastLogLength)
                {
                    // A shorter file is taken as a fresh log: offset, cache and text box are
                    // reset, and the read below starts from byte 0.
                    _lastLogLength = 0;
                    _fullLogContent.Clear();
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var logTextBox = this.FindControl<TextBox>("LogTextBox");
                        if (logTextBox != null)
                        {
                            logTextBox.Text = "";
                        }
                    });
                }

                // FileShare.ReadWrite lets the log be opened while another process still has it
                // open for writing.
                string newContent = string.Empty;
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Re-checks on the opened stream in case the file shrank after FileInfo was
                    // taken. This path resets offset and cache and returns, so the next call reads
                    // from the start.
                    if (fs.Length < _lastLogLength)
                    {
                         _lastLogLength = 0;
                         _fullLogContent.Clear();
                         return;
                    }

                    if (fs.Length > _lastLogLength)
                    {
                        // Reads exactly the bytes appended since the last offset; for example,
                        // with _lastLogLength 1200 and a 1500-byte file, 300 bytes are read and
                        // the offset becomes 1500.
                        fs.Seek(_lastLogLength, SeekOrigin.Begin);
                        var bytes = new byte[fs.Length - _lastLogLength];
                        await fs.ReadExactlyAsync(bytes);
                        // The stored offset is in bytes. The decoder keeps the start of a
                        // multi-byte UTF-8 character split across two reads until the rest comes.
                        var chars = new char[_logDecoder.GetCharCount(bytes, 0, bytes.Length)];
                        newContent = new string(chars, 0, _logDecoder.GetChars(bytes, 0, bytes.Length, chars, 0));
                        // fs.Position is the byte end of this read, not a character count, so the
                        // offset stays in bytes.
                        _lastLogLength = fs.Position;
                    }
                }

                // 如果有新内容，更新全局缓存
                if (!string.IsNullOrEmpty(newContent))
                {
                    // 更新全文缓存
                    _fullLogContent.Append(newContent);
                    
                    // 检查是否包含关键错误 (弹出对话框)
                    // 直接检查新内容，避免拼接完整字符串
                    CheckAndAlertError(newContent);
                    
                    // The cache is appended and scanned off the UI thread and only the refresh is
                    // marshalled; awaiting it keeps the lock until the display matches the cache.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        UpdateLogTextBoxDisplay();
                    });
                }
            }
            catch
            {
                // 忽略日志读取错误
            }
            finally
            {
                // Released in finally so that every early return also frees the next caller.
                _logReadLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds the text box from the whole cache on every call, either in full or trimmed to
        /// the last 1000 lines, and must run on the UI thread.
        /// </summary>
        private void UpdateLogTextBoxDisplay()
        {
            var logTextBox = this.FindControl<TextBox>("LogTextBox");
            var radio1000 = this.FindControl<RadioButton>("LogLast1000RadioButton");
            
            if (logTextBox == null) return;

            string contentToDisplay;
            
            // 从StringBuilder获取全文
            string fullContent = _fullLogContent?.ToString() ?? "";
            
            // 判断当前是否是"最近1000行"模式
            bool isLast1000 = radio1000?.IsChecked == true;

            // 判断是否处于自动滚动模式
            // 如果末尾距离当前光标不超过50字符，就假定用户依然想看最新的
            int currentLength = logTextBox.Text?.Length ?? 0;
            int currentCaret = logTextBox.CaretIndex;
            // For example, 1000 characters shown with the caret at 960 gives 40, within the
            // margin, so the caret jumps to the new end; a caret at 900 is left alone.
            bool isNearBottom = (currentLength - currentCaret) <= 50;

            if (isLast1000)
            {
                contentToDisplay = GetLastNLines(fullContent, 1000);
            }
            else
            {
                // 全文模式
                contentToDisplay = fullContent;
            }

            logTextBox.Text = contentToDisplay;

            // 如果之前光标在底部，则保持滚动到底部
            if (isNearBottom)
            {
                logTextBox.CaretIndex = logTextBox.Text?.Length ?? 0;
            }
        }

        /// <summary>
        /// Scans backwards counting newline characters and returns what follows the N-th one. For
        /// "a\nb\nc" with N 2, the newlines at 3 and 1 are counted and "b\nc" is returned; a
        /// trailing newline counts as one of the N. With fewer than N newlines, or null or empty
        /// text, the input comes back unchanged.
        /// </summary>
        private static string GetLastNLines(string text, int lineCount)
        {
            if (string.IsNullOrEmpty(text)) return text;
            
            int newlines = 0;
            
            // 从尾部向前扫描
            for (int i = text.Length - 1; i >= 0; i--)
            {
                if (text[i] == '\n')
                {
                    newlines++;
                    // When the N-th newline sits at index 0, the whole text is returned, leading
                    // newline included.
                    if (newlines == lineCount)
                    {
                        // 找到倒数第 N 行的开始位置
                        if (i == 0) return text;
                        return text.Substring(i + 1);
                    }
                }
            }
            
            return text; // 不足 lineCount 行，全部返回
        }

        /// <summary>
        /// Switching between full text and last 1000 lines re-renders from the cache without
        /// reading the file again.
        /// </summary>
        private void OnLogDisplayModeChanged(object? sender, RoutedEventArgs e)
        {
            UpdateLogTextBoxDisplay();
        }


        
        /// <summary>
        /// Lets only one critical-error dialog be raised at a time: the flag is set here before the
        /// dialog is posted, so chunks read meanwhile are skipped.
        /// </summary>
        private void CheckAndAlertError(string newContent)
        {
            if (_isErrorDialogShowing) return;
            
            const string errorKeyword = "发生关键错误(可能导致302无法正常工作)";
            // Only the new chunk is searched, not the whole cache, so text already shown never
            // triggers the dialog again.
            if (newContent.Contains(errorKeyword))
            {
                // 服务未运行时不弹出提示
                if (!IsServiceRunning())
                {
                    // A marker logged while the service is not running is dropped, and the flag
                    // stays clear.
                    return;
                }
                
                // 提取发生时间，格式为 [2026/01/28 17:51:09.902]
                _isErrorDialogShowing = true;
                string errorTime = "";
                
                // 查找第一条包含关键错误的行
                using (var reader = new StringReader(newContent))
                {
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains(errorKeyword))
                        {
                            // Takes the first bracketed span on the first matching line, brackets
                            // included; for example, a line starting with [12:00:01.5] yields
                            // [12:00:01.5]. No '[' or a ']' before it leaves the fallback.
                            int timeStart = line.IndexOf('[');
                            int timeEnd = line.IndexOf(']');
                            if (timeStart >= 0 && timeEnd > timeStart)
                            {
                                errorTime = line.Substring(timeStart, timeEnd - timeStart + 1);
                            }
                            break;
                        }
                    }
                }
                
                if (string.IsNullOrEmpty(errorTime))
                {
                    errorTime = "[未知时间]"; // Fallback
                }
                
                // This method runs inside DoUpdateLogContent, which the start-up poll loop calls
                // from the thread pool, so the dialog is posted to the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    ShowCriticalErrorDialog(errorTime);
                });
            }
        }
    }
}
