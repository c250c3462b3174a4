/*
 * Handles the autorun setting, jumps from a network info button to a setting on the settings page
 * and flashes it, and opens the hosts backup folder; it also declares styled properties and small
 * helpers. Create_autorun reads two radio buttons and either registers a startup task for the GUI
 * or CLI executable or removes it. NetworkInfo_Click switches the side menu, then posts a delayed
 * lookup of the control named in the button's Tag and passes it to HighlightItem. Failures in the
 * autorun and folder actions become toasts on ToastManager instead of propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using S302_CSHARP.Helpers;
using SukiUI.Controls;
using SukiUI.Toasts;

namespace S302_CSHARP
{
    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        /// Checked state is read in order, GUI first, then no-GUI; if neither is found checked,
        /// including when FindControl returns null for both, the startup task is removed.
        /// </summary>
        private void Create_autorun()
        {
            try
            {
                var autorunGuiRadioButton = this.FindControl<RadioButton>("autorunGuiRadioButton");
                var autorunNoGuiRadioButton = this.FindControl<RadioButton>("autorunNoGuiRadioButton");
                // BaseDirectory is the folder where the CLI executable is expected, and its file
                // name carries .exe only on Windows.
                var currentDir = AppDomain.CurrentDomain.BaseDirectory;

                if (autorunGuiRadioButton?.IsChecked == true)
                {
                    if (OperatingSystem.IsWindows())
                    {
                        // On Windows the GUI option registers the running executable itself
                        // through Environment.ProcessPath, without the second argument the other
                        // calls pass.
                        TaskSchedulerHelper.CreateStartupTask(Environment.ProcessPath!);
                    }
                    else
                    {
                        TaskSchedulerHelper.CreateStartupTask(Path.Combine(currentDir, "steamcommunity_302.cli"),false);
                    }
                }
                else if (autorunNoGuiRadioButton != null && autorunNoGuiRadioButton.IsChecked == true)
                {
                    if (OperatingSystem.IsWindows())
                    {
                        TaskSchedulerHelper.CreateStartupTask(Path.Combine(currentDir, "steamcommunity_302.cli.exe"),false);
                    }
                    else
                    {
                        TaskSchedulerHelper.CreateStartupTask(Path.Combine(currentDir, "steamcommunity_302.cli"),false);
                    }
                }
                else
                {
                    TaskSchedulerHelper.RemoveStartupTask();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the helper becomes an error toast that closes after three
                // seconds or on click, and the setting is not retried.
                SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(ToastManager).OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                    .WithTitle("错误")
                    .WithContent("保存开机自启动设置失败: " + ex.Message)
                    .Dismiss().After(TimeSpan.FromSeconds(3))
                    .Dismiss().ByClicking()
                    .Queue();
            }
        }

        private void NetworkInfo_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The button's Tag must be a string naming the target control; any other sender or tag
            // does nothing.
            if (sender is Button button && button.Tag is string targetName)
            {
                // 找到导航菜单并切换到“设置”页面
                var sideMenu = this.FindControl<SukiSideMenu>("SideMenu");
                if (sideMenu != null)
                {
                    // The settings item is matched by its header text, so if that header changes
                    // the page does not switch, but the scroll and highlight are still attempted.
                    var settingItem = sideMenu.Items.OfType<SukiSideMenuItem>().FirstOrDefault(x => x.Header?.ToString() == "设置");
                    if (settingItem != null)
                    {
                        sideMenu.SelectedItem = settingItem;
                    }
                }

                // 延迟一小会儿等页面加载切换完，然后滚动并高亮
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    // Posting at Input priority and waiting 100 ms gives the side menu time to
                    // swap in the settings page; an immediate lookup could miss the control.
                    await Task.Delay(100);
                    var target = this.FindControl<Avalonia.Controls.Control>(targetName);
                    if (target != null)
                    {
                        target.BringIntoView();
                        target.Focus();
                        await HighlightItem(target);
                    }
                }, Avalonia.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Flashes the nearest Grid ancestor's background, stopping the climb at a GlassCard or
        /// SukiWindow; if no Grid is found but the target is itself a Panel, its own background
        /// flashes, otherwise its opacity does.
        /// </summary>
        private async Task HighlightItem(Avalonia.Controls.Control target)
        {
            // 尝试找到带背景的容器：向上找，如果是 Panel 就可以直接改背景，不是就改透明度
            Avalonia.Controls.Control highlightTarget = target;
            var parent = target.Parent;
            // SukiUI中通常每一项都在一个Grid里，我们找到那个Grid就可以高亮
            while (parent != null)
            {
                if (parent is Avalonia.Controls.Grid grid)
                {
                    highlightTarget = grid;
                    break;
                }
                parent = parent.Parent;
                // The boundary check runs after stepping up, so a Grid directly below a GlassCard
                // is still found, but nothing above the card is considered.
                if (parent is GlassCard || parent is SukiWindow) break;
            }

            if (highlightTarget is Avalonia.Controls.Panel panel)
            {
                var originalBackground = panel.Background;
                // 高亮效果（使用固定的红色突出显示）
                var highlightBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#40FF4444"), 1); // 红色背景

                try
                {
                    // Five cycles of 200 ms on and 150 ms off make the flash last about 5 × 350 =
                    // 1750 ms.
                    for (int i = 0; i < 5; i++)
                    {
                        panel.Background = highlightBrush;
                        await Task.Delay(200);
                        panel.Background = originalBackground;
                        await Task.Delay(150);
                    }
                }
                catch { panel.Background = originalBackground; }
            }
            else
            {
                // 如果找不到Panel，就用透明度闪烁
                var originalOpacity = target.Opacity;
                try
                {
                    for (int i = 0; i < 5; i++)
                    {
                        target.Opacity = 0.5;
                        await Task.Delay(200);
                        target.Opacity = originalOpacity;
                        await Task.Delay(150);
                    }
                }
                catch { target.Opacity = originalOpacity; }
            }
        }

        /// <summary>
        /// IsNewVersionAvailable defaults to false, VersionDisplayText to null, and AboutHeaderText
        /// to "关于".
        /// </summary>
        public static readonly Avalonia.StyledProperty<bool> IsNewVersionAvailableProperty =
            Avalonia.AvaloniaProperty.Register<MainWindow, bool>(nameof(IsNewVersionAvailable));

        public static readonly Avalonia.StyledProperty<string> AboutHeaderTextProperty =
            Avalonia.AvaloniaProperty.Register<MainWindow, string>(nameof(AboutHeaderText), defaultValue: "关于");

        public static readonly Avalonia.StyledProperty<string?> VersionDisplayTextProperty =
            Avalonia.AvaloniaProperty.Register<MainWindow, string?>(nameof(VersionDisplayText));

        /// <summary>
        /// The object? state parameter matches System.Threading.TimerCallback; the state is ignored
        /// and the log refresh is awaited.
        /// </summary>
        private async void OnDelayedLogCheck(object? state)
        {
            await DoUpdateLogContent();
        }

        /// <summary>
        /// Starts the process without waiting, and releases its handle.
        /// </summary>
        private static void ExecuteCommand(string command, string arguments)
        {
            var processStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start can return null when no new process was started, and then nothing is
            // disposed.
            Process.Start(processStartInfo)?.Dispose();
        }

        private void OpenHostsBackupDir_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            try
            {
                string hostsDir;
                if (OperatingSystem.IsWindows())
                {
                    // SpecialFolder.System is the Windows system directory, so this gives for
                    // example C:\Windows\System32\drivers\etc.
                    hostsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc");
                }
                else
                {
                    hostsDir = "/etc";
                }
                
                string backupDirPath = Path.Combine(hostsDir, "hosts_S302Backup");
                
                if (!Directory.Exists(backupDirPath))
                {
                    // Creation errors such as missing permissions are swallowed, and the Exists
                    // check below then chooses between opening the folder and warning.
                    try { Directory.CreateDirectory(backupDirPath); } catch { }
                }
                
                if (Directory.Exists(backupDirPath))
                {
                    if (OperatingSystem.IsWindows())
                    {
                        // Each platform's default opener is launched with the folder path; a
                        // launch failure falls through to the error toast in the catch.
                        Process.Start("explorer.exe", backupDirPath);
                    }
                    else if (OperatingSystem.IsMacOS())
                    {
                        Process.Start("open", backupDirPath);
                    }
                    else
                    {
                        Process.Start("xdg-open", backupDirPath);
                    }
                }
                else
                {
                    SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(ToastManager).OfType(Avalonia.Controls.Notifications.NotificationType.Warning)
                            .WithTitle("提示")
                            .WithContent("备份目录尚未创建")
                            .Dismiss().ByClicking()
                            .Dismiss().After(TimeSpan.FromSeconds(2), true)
                            .Queue();
                }
            }
            catch (Exception ex)
            {
                SukiUI.Toasts.FluentSukiToastBuilder.CreateToast(ToastManager).OfType(Avalonia.Controls.Notifications.NotificationType.Error)
                            .WithTitle("错误")
                            .WithContent("无法打开目录: " + ex.Message)
                            .Dismiss().ByClicking()
                            .Dismiss().After(TimeSpan.FromSeconds(3), true)
                            .Queue();
            }
        }
    }
}
