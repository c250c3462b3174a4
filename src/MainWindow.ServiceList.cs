/*
 * Builds the main window's service list and handles the window's side tasks. LoadRules loads the
 * rules ini into IniParser and fills the CDN combo box. It then rebuilds the grouped checkbox
 * cards inside the rp_proxy scroll viewer and ticks them from S302.ini. GetAllCheckboxes walks the
 * same card layout that LoadRules builds, so the two must change together. _isInitialized is
 * cleared at the start of loading and set again only by a background-priority dispatcher post, so
 * work already queued while controls are being filled runs first. The other methods handle exit,
 * the update check, opening links, the already-running countdown, error dialogs and the default
 * PAC user file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using S302_CSHARP.Helpers;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace S302_CSHARP;

public partial class MainWindow : SukiWindow
{
    /// <summary>
    /// Shows a native notification on Windows and a dialog with the error time on every platform.
    /// This method never sets _isErrorDialogShowing; only the dialog's button resets it to false.
    /// </summary>
    private void ShowCriticalErrorDialog(string errorTime)
    {
        if (OperatingSystem.IsWindows())
        {
            Helpers.NotificationHelper.ShowNotification(
                "Steamcommunity 302 - 错误警报",
                $"检测到关键错误 {errorTime}，后端服务可能已停止工作，请检查日志。");
        }

        var messageBlock = new TextBlock
        {
            Text =
                $"检测到后端服务发生关键错误！\n\n" +
                $"错误时间: {errorTime}\n\n" +
                $"日志中出现 \"发生关键错误(可能导致302无法正常工作)\"。\n\n" +
                $"这通常意味着端口冲突 / hosts写入失败 / 证书生成失败，服务可能无法正常处理请求。\n" +
                $"请检查日志详细信息，或者尝试重新启动服务。",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 400
        };

        DialogManager.CreateDialog()
            .WithTitle("⚠️ 关键错误警告")
            .WithContent(messageBlock)
            .WithActionButton("知道了", _ =>
            {
                // The flag is reset only when the button is pressed, so while the dialog is open
                // it keeps whatever value the caller gave it.
                _isErrorDialogShowing = false;
            }, true)
            .TryShow();
    }

    /// <summary>
    /// Stops the backend first, but only when the sync-exit switch is on. It then disposes the
    /// timers, the log watcher and the tray icon, and ends the process with exit code 0.
    /// </summary>
    private void CleanupAndExit()
    {
        var syncExitBackendCheckBox = this.FindControl<ToggleSwitch>("syncExitBackendCheckBox");
        if (syncExitBackendCheckBox?.IsChecked == true)
        {
            // Wait blocks this thread until StopExistingProcessesAsync completes, so the process
            // does not exit before the stop has run.
            StopExistingProcessesAsync(true).Wait();
        }

        statusCheckTimer?.Dispose();
        delayedLogCheckTimer?.Dispose();
        DisableLogWatcher();

        // 清理托盘资源
        trayIconHelper?.Dispose();

        // Environment.Exit ends the whole process whatever other windows or threads are doing;
        // nothing after this call runs.
        Environment.Exit(0);
    }

    /// <summary>
    /// Being async void, this cannot be awaited and its errors never reach the caller. Every
    /// exception, including a timeout, a network error or an unparsable version string, ends in the
    /// empty catch.
    /// </summary>
    private async void check_version()
    {
        try
        {
            using var client = new HttpClient();
            // A server slower than ten seconds makes GetAsync throw, and the catch below swallows
            // it.
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.Add("User-Agent", "Steam302");

            var response = await client.GetAsync("https://www.rennodex.com/Usbeam/S302.ver");
            // Only status 200 is handled; any other status leaves Version_Latest unchanged and
            // shows nothing.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                Version_Latest = await response.Content.ReadAsStringAsync();
                // Trim removes surrounding whitespace or a trailing newline, so the parsed and
                // displayed value is the bare version text.
                Version_Latest = Version_Latest.Trim();

                // Versions are compared part by part, so "1.3.0" is newer than "1.2.10". A parse
                // failure is swallowed by the catch below.
                var versionLatestNum = System.Version.Parse(Version_Latest);
                var currentVersionNum = System.Version.Parse(Version);

                if (versionLatestNum > currentVersionNum)
                {
                    // InvokeAsync runs the property changes and the toast on the UI thread,
                    // whatever thread this continuation resumes on.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        IsNewVersionAvailable = true;
                        AboutHeaderText = "发现新版本";
                        VersionDisplayText = $"版本: {Version} 发现新版本,点击前往";

                        // The toast closes on a click or after five seconds, whichever comes
                        // first.
                        ToastManager.CreateToast()
                            .OfType(Avalonia.Controls.Notifications.NotificationType.Information)
                            .WithTitle("发现新版本")
                            .WithContent($"Ver.{Version_Latest} 可更新")
                            .Dismiss().ByClicking()
                            .Dismiss().After(System.TimeSpan.FromSeconds(5))
                            .Queue();
                    });

                    // The Windows notification is sent only after the UI update has been awaited.
                    if (OperatingSystem.IsWindows())
                    {
                        Helpers.NotificationHelper.ShowNotification(
                            $"Steamcommunity 302 {Version} - 发现新版本",
                            $"Ver.{Version_Latest} 可更新");
                    }
                }
            }
        }
        catch
        {
            // 静默失败
        }
    }

    /// <summary>
    /// Does work only on Windows: it queues the optional auto-minimize and shows the completion
    /// notification at once, without waiting for the minimize.
    /// </summary>
    private void S302_RUN_OK()
    {
        // 如果启用了自动最小化到托盘，则延迟三秒后最小化窗口
        if (OperatingSystem.IsWindows())
        {
            // Post only queues the lambda, so its delays run later on the UI thread and never hold
            // up this method.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // 如果设置了自动最小化到托盘，检查用户是否刚进行过交互
                if (_autoMinimizeToTray && DateTime.Now > _suppressMinimizeUntil)
                {
                    // A change made during the three seconds still cancels minimizing.
                    await Task.Delay(3000);
                    // Example: the post runs at t=0 and a rule checkbox is clicked at t=1 s, which
                    // sets the suppression time to t=6 s. The check at t=3 s then returns, and the
                    // window stays open.
                    if (DateTime.Now <= _suppressMinimizeUntil) return;
                    WindowState = WindowState.Minimized;
                    await Task.Delay(500);
                    // The window is minimized first and hidden half a second later; with no
                    // interaction it disappears about 3.5 seconds after the post runs.
                    this.Hide();
                }
            });
        }

        // 更新最终状态通知
        if (OperatingSystem.IsWindows())
        {
            Helpers.NotificationHelper.ShowNotification(
                $"Steamcommunity 302 {Version}",
                "基础转发服务启动完成\n其他操作将在后台继续进行...");
        }
    }

    /// <summary>
    /// Opens a URL with the platform's default handler: shell execute on Windows, "open" on macOS
    /// and "xdg-open" on Linux. On any other system it does nothing, and any launch failure is
    /// ignored.
    /// </summary>
    private void Open_Urls(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Disposing the Process releases only its handle here; the program it launched
                // keeps running.
                using var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = url;
                process.StartInfo.UseShellExecute = true;
                process.Start();
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start("open", url);
            }
            else if (OperatingSystem.IsLinux())
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }
        catch
        {
            // 忽略异常
        }
    }

    /// <summary>
    /// Shows the already-running dialog, counts down from 10 to 1 once a second, then exits the
    /// process. The button exits at once, and the TaskCompletionSource is completed only from that
    /// button.
    /// </summary>
    private async Task ShowCountdownExitDialogAsync()
    {
        var tcs = new TaskCompletionSource<bool>();

        var messageBlock = new TextBlock
        {
            Text = "Steamcommunity 302 已经在运行中。\n\n若已运行窗口未自动呼出请检查系统托盘区域（右下角小图标），或者结束现有进程后重试。\n\n10 秒后自动退出...",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 400
        };

        var dialog = DialogManager.CreateDialog()
            .WithTitle("程序已运行")
            .WithContent(messageBlock)
            .WithActionButton("立即退出", _ =>
            {
                tcs.TrySetResult(true);
                Environment.Exit(0);
            }, true)
            .TryShow();

        // Trace: the text shows 10 first and then counts down after each one-second delay. After
        // the pass that shows 1, the loop ends about ten seconds in and the process exits.
        for (int i = 10; i > 0; i--)
        {
            // The lambda captures the single loop variable i. Awaiting InvokeAsync makes the
            // lambda run before i is decremented, so the number shown matches the current pass.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                messageBlock.Text = $"Steamcommunity 302 已经在运行中。\n\n若已运行窗口未自动呼出请检查系统托盘区域（右下角小图标），或者结束现有进程后重试。\n\n{i} 秒后自动退出...";
            });
            await Task.Delay(1000);
            // The check comes after the delay, so a button press is seen at the next tick at the
            // latest.
            if (tcs.Task.IsCompleted) return;
        }

        Environment.Exit(0);
    }

    /// <summary>
    /// Creates pac_user.txt with default content only when it does not exist, so existing user
    /// edits are never overwritten. Any I/O error is ignored.
    /// </summary>
    private void CheckAndCreatePacUserFile()
    {
        try
        {
            var pacUserFilePath = WorkingDirectoryHelper.GetFilePath("pac_user.txt");
            // 如果文件不存在，创建包含默认注释内容的文件
            if (!File.Exists(pacUserFilePath))
            {
                var defaultContent = "#每行一个域名\r\n#该仅在启动服务时加载,更新后需重启服务\r\n#该列表将额外加载到pac内,让系统将请求发送到S302代理端口,实现对非本地反代规则内的域名进行CDN IP优选\r\n\r\n#开启 [自动修改系统代理] + 系统代理 选择 [PAC模式] 时该文件内域名列表将生效\r\n\r\n#支持准确域名和顶级域名(通配符)\r\n#顶级域名example.com == *.example.com\r\ncloudfront.net #cloudfront\r\nakamaihd.net #akamai\r\ncivitai-delivery-worker-prod.5ac0637cfd0766c97916cefa3764fbdf.r2.cloudflarestorage.com #civitai模型下载";
                // Lines are separated by CRLF. File.WriteAllText with Encoding.UTF8 also writes a
                // byte order mark at the start of the file.
                File.WriteAllText(pacUserFilePath, defaultContent, Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            // 静默失败
        }
    }

    /// <summary>
    /// Rebuilds the service list with one GlassCard per Group value. Each card holds one checkbox
    /// per rule, and each checkbox is tagged with that rule's section name.
    /// </summary>
    public void LoadRules()
    {
        // Cleared before any control is refilled; only the background posts further down set it
        // back to true.
        _isInitialized = false;
        // Load_ini fills IniParser.ini_profile from S302_rules.ini; each ini_load call that
        // follows reads its own file again, and a missing file reads as empty.
        Load_ini();
        LoadCdnList();
        Load_S302();

        var rulesFilePath = WorkingDirectoryHelper.GetFilePath("S302_rules.ini");
        var lastUpdateStr = IniParser.ini_load(rulesFilePath, "Rules", "Last_update");
        var formattedDate = "";
        // Last_update holds Unix seconds. A missing or non-numeric value leaves formattedDate
        // empty, and the header then shows only its title.
        if (long.TryParse(lastUpdateStr, out long timestamp))
        {
            var date = DateTimeOffset.FromUnixTimeSeconds(timestamp);
            date = date.ToLocalTime();
            // HH gives a 24-hour clock, and the time is first shifted to the local zone.
            formattedDate = date.ToString("yyyy/MM/dd HH:mm:ss");
        }
        var serviceListHeaderTextBlock = this.FindControl<TextBlock>("ServiceListHeader");
        if (serviceListHeaderTextBlock != null)
        {
            serviceListHeaderTextBlock.Text = !string.IsNullOrEmpty(formattedDate) ? $"服务列表 ({formattedDate})" : "服务列表";
        }

        var enabledRules = IniParser.ini_load(rulesFilePath, "Rules", "enabled");
        // With no enabled list the old panel is kept unchanged and checkbox states are not
        // reapplied; the settings still save once loading is done.
        if (string.IsNullOrEmpty(enabledRules))
        {
            Dispatcher.UIThread.Post(() => _isInitialized = true, DispatcherPriority.Background);
            return;
        }

        var rp_proxy = this.FindControl<ScrollViewer>("rp_proxy");
        StackPanel proxyPanel;
        // Reusing the existing StackPanel keeps rp_proxy's content reference. Clear drops the old
        // cards together with their event handlers.
        if (rp_proxy != null && rp_proxy.Content is StackPanel existingPanel)
        {
            proxyPanel = existingPanel;
            proxyPanel.Children.Clear();
        }
        else
        {
            // If rp_proxy is not found, the cards are built into a detached panel that is never
            // shown, and GetAllCheckboxes then finds no checkboxes.
            proxyPanel = new StackPanel { Spacing = 15 };
            if (rp_proxy != null)
                rp_proxy.Content = proxyPanel;
        }

        var allRuleInfos = new List<(string rule, string title, string group, string iconId, string? tips)>();
        // Entries are not trimmed or filtered, so "a,,b" yields an empty rule name. Every entry
        // becomes a checkbox, whatever ini_load returns for its keys.
        foreach (var rule in enabledRules.Split(','))
        {
            var title = IniParser.ini_load(rulesFilePath, rule, "Title");
            var group = IniParser.ini_load(rulesFilePath, rule, "Group");
            var iconId = IniParser.ini_load(rulesFilePath, rule, "icon");
            var tips = IniParser.ini_load(rulesFilePath, rule, "Tips");
            // All rules without a Group share a single fallback card.
            if (string.IsNullOrEmpty(group)) group = "其他服务";
            allRuleInfos.Add((rule, title, group, iconId, tips));
        }

        // GroupBy keeps groups in the order their first rule appears, and rules keep list order
        // within a group. Example: rules a,b,c in groups X,Y,X give card X (a, c) followed by card
        // Y (b).
        var groupedRules = allRuleInfos.GroupBy(r => r.group);

        foreach (var groupInfo in groupedRules)
        {
            var childrenInfos = groupInfo.ToList();

            var expanderContainer = new StackPanel();
            var headerPanel = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
            var groupChildCheckboxes = new List<CheckBox>();
            var groupCheckBox = new CheckBox
            {
                MinWidth = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 5, 0)
            };

            var headerBorder = new Avalonia.Controls.Border
            {
                Background = Avalonia.Media.Brushes.Transparent,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Padding = new Thickness(5)
            };

            var titleHeader = new DockPanel { LastChildFill = true };

            var collapseChevron = new TextBlock
            {
                Text = "▼",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 12,
                Opacity = 0.5
            };
            DockPanel.SetDock(collapseChevron, Dock.Right);

            // A group's icon is taken from the icon id of its first rule, looked up as a hex
            // string in the ICON section.
            var hexStr = IniParser.ini_load(rulesFilePath, "ICON", childrenInfos.First().iconId);

            var image = new Image
            {
                Source = CreateImageFromHex(hexStr),
                Width = 24,
                Height = 24,
                Margin = new Thickness(5, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(image, Dock.Left);

            var title = new TextBlock
            {
                Text = groupInfo.Key,
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center
            };

            titleHeader.Children.Add(collapseChevron);
            titleHeader.Children.Add(image);
            titleHeader.Children.Add(title);

            headerBorder.Child = titleHeader;

            DockPanel.SetDock(groupCheckBox, Dock.Left);
            headerPanel.Children.Add(groupCheckBox);
            headerPanel.Children.Add(headerBorder);

            var contentPanel = new StackPanel { Spacing = 2, Margin = new Thickness(25, 0, 5, 5) };

            // 渲染子级项目
            foreach (var info in childrenInfos)
            {
                // The Tag holds the rule name as a string; SetCheckboxStatus uses it as the key in
                // S302.ini.
                var checkBox = new CheckBox
                {
                    Tag = info.rule
                };

                // Tips takes precedence for the tooltip; without it the rule title is shown.
                if (!string.IsNullOrEmpty(info.tips))
                {
                    ToolTip.SetTip(checkBox, info.tips);
                }
                else
                {
                    ToolTip.SetTip(checkBox, info.title);
                }

                var contentGrid = new StackPanel { Orientation = Orientation.Horizontal };
                var itemHexStr = IniParser.ini_load(rulesFilePath, "ICON", info.iconId);

                var itemImage = new Image
                {
                    Source = CreateImageFromHex(itemHexStr),
                    Width = 18,
                    Height = 18,
                    Opacity = 0.9
                };

                var itemTitle = new TextBlock
                {
                    Text = info.title,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13.5
                };

                contentGrid.Children.Add(itemImage);
                contentGrid.Children.Add(itemTitle);
                checkBox.Content = contentGrid;

                groupChildCheckboxes.Add(checkBox);
                contentPanel.Children.Add(checkBox);
            }

            // --- 交互逻辑 ---

            bool isExpanded = true;
            // Each group has its own isExpanded. Only the header border toggles the content panel,
            // because the group checkbox sits outside the border.
            headerBorder.PointerPressed += (s, e) =>
            {
                isExpanded = !isExpanded;
                contentPanel.IsVisible = isExpanded;
            };

            // Shared by this group's header and children. It stops header updates from re-entering
            // while the code itself is setting checkbox states.
            bool isUpdating = false;

            void UpdateHeaderState()
            {
                if (isUpdating) return;
                var allChecked = groupChildCheckboxes.All(c => c.IsChecked == true);
                var anyChecked = groupChildCheckboxes.Any(c => c.IsChecked == true);

                isUpdating = true;
                // Example with three children: none checked gives false, one checked gives null
                // (the indeterminate state), and all three give true.
                groupCheckBox.IsChecked = allChecked ? true : anyChecked ? null : false;
                // IsThreeState is true only while the group is partly checked, so the null value
                // is allowed only in that state.
                groupCheckBox.IsThreeState = !allChecked && anyChecked;
                // The condition holds only when every child is checked, where the header is
                // already checked above, so this line changes nothing.
                if (!groupCheckBox.IsThreeState && anyChecked) groupCheckBox.IsChecked = true;
                isUpdating = false;
            }

            groupCheckBox.Click += (s, e) =>
            {
                if (isUpdating) return;
                // A click on a partly checked group ticks all of it, as on an unchecked one.
                bool targetState = !groupChildCheckboxes.All(c => c.IsChecked == true);
                isUpdating = true;
                foreach (var child in groupChildCheckboxes) child.IsChecked = targetState;
                isUpdating = false;
                // The children's change events fired inside the loop were skipped because
                // isUpdating was set. This single call then fixes the header from the final
                // states.
                UpdateHeaderState();
                // 用户改动了规则列表，暂时抑制自动最小化到托盘
                _suppressMinimizeUntil = DateTime.Now.AddSeconds(5);
            };

            // One handler is shared by every child of the group. It also runs for programmatic
            // changes, such as those made by SetCheckboxStatus.
            EventHandler<RoutedEventArgs> childChangedHandler = (s, e) =>
            {
                if (!isUpdating) UpdateHeaderState();
                // 用户改动了规则列表，暂时抑制自动最小化到托盘
                _suppressMinimizeUntil = DateTime.Now.AddSeconds(5);
            };
            foreach (var cb in groupChildCheckboxes) cb.IsCheckedChanged += childChangedHandler;

            expanderContainer.Children.Add(headerPanel);
            expanderContainer.Children.Add(contentPanel);

            var card = new SukiUI.Controls.GlassCard
            {
                Padding = new Thickness(5, 10, 5, 10),
                Margin = new Thickness(0),
                Content = expanderContainer,
                IsAnimated = true
            };

            proxyPanel.Children.Add(card);
        }
        // Runs after every card has been added, because GetAllCheckboxes finds only checkboxes
        // already in rp_proxy. The resulting change events update the headers and also push
        // _suppressMinimizeUntil five seconds ahead.
        SetCheckboxStatus();

        Dispatcher.UIThread.Post(() =>
        {
            _isInitialized = true;
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A value of exactly "1" checks a box; any other value, including a missing key, unchecks it.
    /// </summary>
    private void SetCheckboxStatus()
    {
        var s302IniPath = WorkingDirectoryHelper.GetFilePath("S302.ini");
        var checkboxes = GetAllCheckboxes();
        foreach (var checkBox in checkboxes)
        {
            if (checkBox.Tag is string tag)
            {
                checkBox.IsChecked = IniParser.ini_load(s302IniPath, "Setting", tag) == "1";
            }
        }
    }
    /// <summary>
    /// Yields checkboxes lazily. A card's StackPanel must hold the header at index 0 and the
    /// content panel at index 1, as LoadRules builds it.
    /// </summary>
    private IEnumerable<CheckBox> GetAllCheckboxes()
    {
        var rp_proxy = this.FindControl<ScrollViewer>("rp_proxy");
        var proxyPanel = rp_proxy?.Content as StackPanel;
        if (proxyPanel != null)
        {
            foreach (var expanderContainer in proxyPanel.Children)
            {
                // 新式布局：GlassCard -> StackPanel -> children[1] 是内容面板
                if (expanderContainer is ContentControl cardCC)
                {
                    // GlassCard 是 ContentControl，内容是我们放进去的 StackPanel
                    if (cardCC.Content is StackPanel cardPanel)
                    {
                        // A card with fewer than two children has no content panel and is skipped.
                        if (cardPanel.Children.Count <= 1) continue;
                        if (cardPanel.Children[1] is StackPanel contentStack)
                        {
                            foreach (var child in contentStack.Children)
                            {
                                if (child is CheckBox cb) yield return cb;
                            }
                        }
                        continue;
                    }
                }

                // 兼容性：如果还有残留的 Expander 类型
                if (expanderContainer is Expander expander)
                {
                    // For an Expander, the checkboxes sit directly in its StackPanel content, with
                    // no header entry before them.
                    if (expander.Content is StackPanel contentPanel)
                    {
                        foreach (var child in contentPanel.Children)
                        {
                            if (child is CheckBox cb) yield return cb;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decodes two hex characters per byte into image data. An empty string, invalid hex or
    /// undecodable data all fall back to the bundled logo asset.
    /// </summary>
    private Bitmap CreateImageFromHex(string hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            var uri = new Uri("avares://Steamcommunity302/Assets/logo_.png");
            return new Bitmap(AssetLoader.Open(uri));
        }
        try
        {
            // Example: "0A1B2C" gives 3 bytes. A 7-character string also gives 3 bytes, because
            // the last character is ignored.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            using (var ms = new MemoryStream(bytes))
            {
                return new Bitmap(ms);
            }
        }
        catch
        {
            var uri = new Uri("avares://Steamcommunity302/Assets/logo_.png");
            return new Bitmap(AssetLoader.Open(uri));
        }
    }

    /// <summary>
    /// Stores the whole rules file text in the static IniParser.ini_profile. If the file is missing
    /// or cannot be read, the previous value stays.
    /// </summary>
    private void Load_ini()
    {
        try
        {
            var iniPath = WorkingDirectoryHelper.GetFilePath("S302_rules.ini");
            if (File.Exists(iniPath))
            {
                IniParser.ini_profile = File.ReadAllText(iniPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fills the CDN combo box from the comma-separated CDN List in the rules file. The saved
    /// choice is matched case-insensitively after trimming. An empty list leaves the combo box
    /// untouched, and any error is ignored.
    /// </summary>
    private void LoadCdnList()
    {
        try
        {
            var rulesIniPath = WorkingDirectoryHelper.GetFilePath("S302_rules.ini");
            var cdnList = IniParser.ini_load(rulesIniPath, "CDN", "List");

            var s302IniPath = WorkingDirectoryHelper.GetFilePath("S302.ini");
            var selectedCdn = IniParser.ini_load(s302IniPath, "Setting", "CDN");
            if (!string.IsNullOrEmpty(cdnList))
            {
                var cdnArray = cdnList.Split(',');
                var cdnComboBox = this.FindControl<ComboBox>("cdnListComboBox");
                if (cdnComboBox != null)
                {
                    cdnComboBox.Items.Clear();
                    foreach (var cdn in cdnArray)
                    {
                        cdnComboBox.Items.Add(cdn.Trim());
                    }

                    if (!string.IsNullOrEmpty(selectedCdn))
                    {
                        // Example: list "A, b" with saved value "B" gives index 1. A saved value
                        // that is not in the list falls back to index 0.
                        var index = Array.FindIndex(cdnArray, x => x.Trim().Equals(selectedCdn.Trim(), StringComparison.OrdinalIgnoreCase));
                        cdnComboBox.SelectedIndex = index >= 0 ? index : 0;
                    }
                    else
                    {
                        cdnComboBox.SelectedIndex = 0;
                    }
                }
            }
        }
        catch
        {
            // 静默失败
        }
    }
}
