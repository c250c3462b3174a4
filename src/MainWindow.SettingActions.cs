/*
 * Writes the settings controls of the main window into the "Setting" section of S302.ini and
 * connects the window's event handlers to that write. Most change handlers call PerformGlobalSave,
 * which looks up each named control with FindControl and rewrites every key, so the file matches
 * the whole current UI and not just the control that changed. Saving is skipped until
 * _isInitialized is set, so events raised while the window is still being built write nothing.
 * Other handlers reset the configuration, switch the theme, and copy fixed local proxy strings to
 * the clipboard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Win32.TaskScheduler;
using S302_CSHARP.Helpers;
using SukiUI;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace S302_CSHARP;

public partial class MainWindow
{
    /// <summary>
    /// Writes one key per control, mostly with separate IniWrite calls. When a toggle control can't
    /// be found, `?.IsChecked == true` evaluates false and its key is written as "0" instead of
    /// being skipped. Most combo boxes are guarded by a null check, so a missing one leaves its key
    /// unchanged.
    /// </summary>
    private void PerformGlobalSave()
    {
        if (!_isInitialized) return;
        var iniFilePath = WorkingDirectoryHelper.GetFilePath("S302.ini");
        // Each checkbox whose Tag is a string becomes a key named by that tag, and all of them go
        // out in one batch write. Untagged checkboxes are ignored, and if two share a tag the
        // later one wins in the dictionary.
        var toggles = GetAllCheckboxes().ToList();
        if (toggles.Any())
        {
            var settings = new Dictionary<string, string>();
            foreach (var cb in toggles) if (cb.Tag is string tag) settings[tag] = cb.IsChecked == true ? "1" : "0";
            // Skips the batch call when no checkbox carried a tag, so an empty set is never
            // written.
            if (settings.Count > 0) IniParser.IniWriteBatch(iniFilePath, "Setting", settings);
        }
        var cdnListComboBox = this.FindControl<ComboBox>("cdnListComboBox");
        // The CDN key is written only while an item is selected, so clearing the selection keeps
        // the previously stored value.
        if (cdnListComboBox?.SelectedItem != null) IniParser.IniWrite(iniFilePath, "Setting", "CDN", cdnListComboBox.SelectedItem.ToString());
        var sslExpireComboBox = this.FindControl<ComboBox>("sslExpireComboBox");
        // On macOS this is always "1". Elsewhere index 0 gives "1", and any other index, including
        // -1 for no selection or a missing control, gives "10".
        IniParser.IniWrite(iniFilePath, "Setting", "ssl_expire", OperatingSystem.IsMacOS() ? "1" : (sslExpireComboBox?.SelectedIndex == 0 ? "1" : "10"));
        var autostartCheckBox = this.FindControl<ToggleSwitch>("autostartCheckBox");
        var autoUpdateCheckBox = this.FindControl<ToggleSwitch>("autoUpdateCheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "autostart", autostartCheckBox?.IsChecked == true ? "1" : "0");
        IniParser.IniWrite(iniFilePath, "Setting", "AutoUpdate", autoUpdateCheckBox?.IsChecked == true ? "1" : "0");
        var syncBackendCheckBox = this.FindControl<ToggleSwitch>("syncExitBackendCheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "Sync_Exit_Backend", syncBackendCheckBox?.IsChecked == true ? "1" : "0");
        var autoMinimizeCheckBox = this.FindControl<ToggleSwitch>("autoMinimizeToTrayCheckBox");
        // The field is updated only when the control exists; otherwise its current value is
        // written back unchanged.
        if (autoMinimizeCheckBox != null) _autoMinimizeToTray = autoMinimizeCheckBox.IsChecked == true;
        IniParser.IniWrite(iniFilePath, "Setting", "Auto_Minimize_To_Tray", _autoMinimizeToTray ? "1" : "0");
        var retentionComboBox = this.FindControl<ComboBox>("BackupRetentionComboBox");
        if (retentionComboBox != null)
        {
            var index = retentionComboBox.SelectedIndex;
            // Maps index to days in steps of ten: index 0 gives 10, 1 gives 20, 2 gives 30. An
            // index of -1 (no selection) gives 0.
            int days = (index + 1) * 10; 
            IniParser.IniWrite(iniFilePath, "Setting", "Backup_Retention", days.ToString());
        }
        var dnsModeCheckBox = this.FindControl<ToggleSwitch>("DNS_Mode_Setting");
        IniParser.IniWrite(iniFilePath, "Setting", "DNS_Mode", dnsModeCheckBox?.IsChecked == true ? "1" : "0");
        var dnsCdnRedirectCheckBox = this.FindControl<ToggleSwitch>("DNS_CDN_Redirect_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "DNS_CDN_Redirect", dnsCdnRedirectCheckBox?.IsChecked == true ? "1" : "0");
        var dnsLogCheckBox = this.FindControl<ToggleSwitch>("DNS_Log_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "DNS_Log", dnsLogCheckBox?.IsChecked == true ? "1" : "0");
        var autoClearLogCheckBox = this.FindControl<ToggleSwitch>("AutoClearLogCheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "AutoClearLog", autoClearLogCheckBox?.IsChecked == true ? "1" : "0");
        var logSizeComboBox = this.FindControl<ComboBox>("AutoClearLogSizeComboBox");
        if (logSizeComboBox != null)
        {
            // Index 0 writes 104857600 (100 × 1024 × 1024), index 1 writes 1073741824 (1024 × 1024
            // × 1024), and any other index writes "0".
            var size = "0"; 
            if (logSizeComboBox.SelectedIndex == 0) size = "104857600";
            else if (logSizeComboBox.SelectedIndex == 1) size = "1073741824";
            
            IniParser.IniWrite(iniFilePath, "Setting", "AutoClearLog_size", size);
        }

        var dnsCustomHostsCheckBox = this.FindControl<ToggleSwitch>("DNS_Custom_Hosts_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "DNS_Custom_Hosts", dnsCustomHostsCheckBox?.IsChecked == true ? "1" : "0");
        
        // Written only on Linux, so on other systems the stored DNS_Netfilter value is left as it
        // was.
        if (OperatingSystem.IsLinux())
        {
            var netfilterComboBox = this.FindControl<ComboBox>("DNS_Netfilter_ComboBox");
            if (netfilterComboBox != null)
            {
                // Indexes 1 to 3 pick a named backend; 0, -1 and anything else fall back to
                // "iptables".
                var val = netfilterComboBox.SelectedIndex switch { 1 => "nftables", 2 => "firewalld", 3 => "ufw", _ => "iptables" };
                IniParser.IniWrite(iniFilePath, "Setting", "DNS_Netfilter", val);
            }
        }
        
        if (OperatingSystem.IsMacOS())
        {
            var upstreamTextBox = this.FindControl<TextBox>("UpstreamDNSTextBox");
            // Written only on macOS; null text is stored as an empty string.
            if (upstreamTextBox != null) IniParser.IniWrite(iniFilePath, "Setting", "UpstreamDNS", upstreamTextBox.Text ?? "");
        }

        var supportCb = this.FindControl<ToggleSwitch>("support_CheckBox"); 
        IniParser.IniWrite(iniFilePath, "Setting", "support", supportCb?.IsChecked == true ? "1" : "0");
        var unitCb = this.FindControl<ComboBox>("support_timeunit_ComboBox");
        // Index 1 stores "day"; every other index, or a missing control, stores "week".
        IniParser.IniWrite(iniFilePath, "Setting", "support_timeunit", unitCb?.SelectedIndex == 1 ? "day" : "week");
        var listenIPTextBox = this.FindControl<TextBox>("listenIPTextBox");
        var listenIPValue = listenIPTextBox?.Text?.Trim() ?? "127.0.0.1";
        IniParser.IniWrite(iniFilePath, "Setting", "listen_ip", listenIPValue);
        var cdnOptAkamai = this.FindControl<CheckBox>("cdnOptimal_Akamai_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "CDN_optimal_Akamai", cdnOptAkamai?.IsChecked == true ? "1" : "0");
        var cdnOptCloudfront = this.FindControl<CheckBox>("cdnOptimal_Cloudfront_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "CDN_optimal_Cloudfront", cdnOptCloudfront?.IsChecked == true ? "1" : "0");
        var cdnOptCloudflare = this.FindControl<CheckBox>("cdnOptimal_Cloudflare_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "CDN_optimal_Cloudflare", cdnOptCloudflare?.IsChecked == true ? "1" : "0");
        var cdnOptFastly = this.FindControl<CheckBox>("cdnOptimal_Fastly_CheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "CDN_optimal_Fastly", cdnOptFastly?.IsChecked == true ? "1" : "0");
        var rateLimitTextBox = this.FindControl<TextBox>("cdnOptimal_RateLimit_TextBox");
        // The text is stored as typed; digit filtering and the 10000 cap happen in
        // cdnOptimal_RateLimit_TextBox_TextChanged.
        IniParser.IniWrite(iniFilePath, "Setting", "CDN_optimal_RateLimit", rateLimitTextBox?.Text ?? "1000");
        var autoModifyHostsCheckBox = this.FindControl<ToggleSwitch>("autoModifyHostsCheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "Auto_Modify_Hosts", autoModifyHostsCheckBox?.IsChecked == true ? "1" : "0");
        var autoBackupHostsCheckBox = this.FindControl<ToggleSwitch>("autoBackupHostsCheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "Auto_Backup_Hosts", autoBackupHostsCheckBox?.IsChecked == true ? "1" : "0");
        var autoModifyProxyCheckBox = this.FindControl<ToggleSwitch>("autoModifyProxyCheckBox");
        IniParser.IniWrite(iniFilePath, "Setting", "Auto_Modify_Proxy", autoModifyProxyCheckBox?.IsChecked == true ? "1" : "0");
        var proxyMode = this.FindControl<ComboBox>("ProxyMode");
        if (proxyMode != null)
        {
            // Index 0 or no selection stores an empty string.
            var rawValue = "";
            if (proxyMode.SelectedIndex == 1) rawValue = "PAC";
            else if (proxyMode.SelectedIndex == 2) rawValue = "Proxy";
            IniParser.IniWrite(iniFilePath, "Setting", "Proxy_Mode", rawValue);
        }
        var autorunGui = this.FindControl<RadioButton>("autorunGuiRadioButton");
        var autorunNoGui = this.FindControl<RadioButton>("autorunNoGuiRadioButton");
        // If neither radio button is checked, the value stays "0".
        var autorunValue = "0";
        if (autorunGui?.IsChecked == true) autorunValue = "1";
        else if (autorunNoGui?.IsChecked == true) autorunValue = "2";
        IniParser.IniWrite(iniFilePath, "Setting", "autorun", autorunValue);
        if (OperatingSystem.IsMacOS())
        {
            // Runs after every key above has been written, so the sync on macOS sees the complete
            // file.
            ConfigurationSyncHelper.SyncConfigurationFiles();
        }

        UpdateDashboardStatus(); 
        // Limits the success toast to at most one every three seconds. Typing ten characters
        // within a second runs ten saves but shows one toast.
        if ((DateTime.Now - _lastSaveToastTime).TotalSeconds > 3.0)
        {
            ToastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Success).WithTitle("成功").WithContent("配置已更改,重载/重启服务后生效")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3), true).Queue();
            _lastSaveToastTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Shows a confirmation dialog. The cancel button does nothing. Confirming deletes S302.ini,
    /// pac_user.txt, dns_hosts.txt and dns_blacklist.txt from the working directory, and on macOS
    /// also the same names in the application base directory. It then removes the startup task,
    /// awaits stopping the running processes, and exits.
    /// </summary>
    public void ResetSettings_Click(object sender, RoutedEventArgs e)
    {
        var messageBlock = new TextBlock { Text = "确定要重置所有设置吗？\n\n此操作将：\n" + "1. 删除配置文件及自定义规则\n" + "2. 移除开机启动任务\n" + "3. 停止后端服务\n" + "4. 退出程序", TextWrapping = TextWrapping.Wrap, MaxWidth = 400 };
        // An exception at any step shows an error toast and the program keeps running. Files
        // already deleted before the failure stay deleted.
        DialogManager.CreateDialog().WithTitle("⚠️ 确认重置").WithContent(messageBlock).WithActionButton("取消", _ => { }, true).WithActionButton("确认重置", async _ => { try { var iniFile = WorkingDirectoryHelper.GetFilePath("S302.ini"); if (File.Exists(iniFile)) File.Delete(iniFile); var pacUserFile = WorkingDirectoryHelper.GetFilePath("pac_user.txt"); if (File.Exists(pacUserFile)) File.Delete(pacUserFile); var hostsFile = WorkingDirectoryHelper.GetFilePath("dns_hosts.txt"); if (File.Exists(hostsFile)) File.Delete(hostsFile); var blacklistFile = WorkingDirectoryHelper.GetFilePath("dns_blacklist.txt"); if (File.Exists(blacklistFile)) File.Delete(blacklistFile); if (OperatingSystem.IsMacOS()) { var appIniFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "S302.ini"); if (File.Exists(appIniFile)) File.Delete(appIniFile); var appPacUserFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pac_user.txt"); if (File.Exists(appPacUserFile)) File.Delete(appPacUserFile); var appHostsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dns_hosts.txt"); if (File.Exists(appHostsFile)) File.Delete(appHostsFile); var appBlacklistFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dns_blacklist.txt"); if (File.Exists(appBlacklistFile)) File.Delete(appBlacklistFile); } TaskSchedulerHelper.RemoveStartupTask(); await StopExistingProcessesAsync(true); CleanupAndExit(); } catch (Exception ex) { ToastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Error).WithTitle("重置失败").WithContent(ex.Message).Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3), true).Queue(); } }, false).TryShow();
    }

    /// <summary>
    /// Switches Light to Dark, and any other active theme to Light. It stores the new name under
    /// Theme and updates the Info_Theme text. Every exception is caught and dropped, so a failure
    /// here gives the user no message.
    /// </summary>
    public void ThemeToggle_Click(object sender, RoutedEventArgs args)
    {
        try { var theme = SukiTheme.GetInstance(); string themeStr; string toastMsg; if (theme.ActiveBaseTheme == ThemeVariant.Light) { theme.ChangeBaseTheme(ThemeVariant.Dark); themeStr = "Dark"; toastMsg = "暗色主题"; } else { theme.ChangeBaseTheme(ThemeVariant.Light); themeStr = "Light"; toastMsg = "亮色主题"; } var iniFile = WorkingDirectoryHelper.GetFilePath("S302.ini"); IniParser.IniWrite(iniFile, "Setting", "Theme", themeStr); {
                var themeTextBlock = this.FindControl<TextBlock>("Info_Theme"); if (themeTextBlock != null) themeTextBlock.Text = toastMsg;
            }
        }
        catch { }
    }

    /// <summary>
    /// Only saves; the toggle's value is picked up by the full save.
    /// </summary>
    public void autoModifyHostsCheckBox_IsCheckedChanged(object sender, RoutedEventArgs args) { PerformGlobalSave(); }

    /// <summary>
    /// Saves first. Then, only when the toggle was switched on, shows a warning toast off Windows
    /// or a hint toast on Windows.
    /// </summary>
    public void autoModifyProxyCheckBox_IsCheckedChanged(object sender, RoutedEventArgs args)
    {
        PerformGlobalSave(); if (sender is ToggleSwitch cb && cb.IsChecked == true) { if (!OperatingSystem.IsWindows()) { ToastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Warning).WithTitle("系统限制").WithContent("目前仅支持Windows系统自动设置代理").Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3), true).Queue(); } else { ToastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Information).WithTitle("提示").WithContent("开启后请将[监听端口 & 代理模式]设置为有效模式").Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(3), true).Queue(); } }
    }

    private void AllProxyCheckBox_Checked(object sender, RoutedEventArgs e) { ToggleAllProxy(true); }

    private void AllProxyCheckBox_Unchecked(object sender, RoutedEventArgs e) { ToggleAllProxy(false); }

    /// <summary>
    /// Sends checked to ToggleAllProxy(true); unchecked and indeterminate (null) both go to
    /// ToggleAllProxy(false).
    /// </summary>
    private void AllProxyCheckBox_IsCheckedChanged(object sender, RoutedEventArgs e) { if (sender is CheckBox { IsChecked: true }) AllProxyCheckBox_Checked(sender, e); else AllProxyCheckBox_Unchecked(sender, e); }

    /// <summary>
    /// Acts on the same checkbox set that PerformGlobalSave stores by tag.
    /// </summary>
    private void ToggleAllProxy(bool check)
    {
        foreach (var cb in GetAllCheckboxes()) cb.IsChecked = check;
    }

    private void CopyProxySettings_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard("http://127.0.0.1:80");
    }

    private void CopyPacSettings_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard("http://127.0.0.1:80/pac.txt?S302");
    }

    private void CopyPowershellEnv_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard("$env:HTTP_PROXY=\"http://127.0.0.1:80\"; $env:HTTPS_PROXY=\"http://127.0.0.1:80\"");
    }

    private void CopyCmdEnv_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard("set \"HTTP_PROXY=http://127.0.0.1:80\" & set \"HTTPS_PROXY=http://127.0.0.1:80\"");
    }

    private void CopyBashEnv_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard("export HTTP_PROXY=\"http://127.0.0.1:80\"; export HTTPS_PROXY=\"http://127.0.0.1:80\"");
    }

    /// <summary>
    /// async void, so callers don't wait for the copy. When no TopLevel or clipboard is available,
    /// nothing is copied and no toast appears.
    /// </summary>
    private async void CopyToClipboard(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(text);
            ToastManager.CreateToast().OfType(Avalonia.Controls.Notifications.NotificationType.Success).WithTitle("成功").WithContent("已复制到剪贴板")
                .Dismiss().ByClicking().Dismiss().After(TimeSpan.FromSeconds(2), true).Queue();
        }
    }

    public void TutorialButton_Click(object sender, RoutedEventArgs args)
    {
        Open_Urls("https://docs.example/blog/knowledge-base/steamcommunity_302_13_manual/");
    }

    /// <summary>
    /// Saves before filtering, so this call stores the raw text. In Avalonia, assigning tb.Text
    /// raises TextChanged again, and that nested call saves the cleaned text.
    /// </summary>
    public void cdnOptimal_RateLimit_TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PerformGlobalSave(); if (sender is TextBox tb) {
            // Keeps only digits and clamps the caret to the new length. For example, "12a3" with
            // the caret at 4 becomes "123" with the caret at 3.
            var newText = new string((tb.Text ?? string.Empty).Where(char.IsDigit).ToArray()); if (newText != tb.Text) { var oldPos = tb.CaretIndex; tb.Text = newText; tb.CaretIndex = Math.Min(oldPos, newText.Length); }
            // Caps the value at 10000: "25000" becomes "10000" with the caret at the end. Digit
            // strings too long for int fail TryParse and are left uncapped.
            if (newText.Length > 0 && int.TryParse(newText, out var val) && val > 10000) { tb.Text = "10000"; tb.CaretIndex = tb.Text.Length; }
        }
    }

    public void ProxyMode_SelectionChanged(object sender, SelectionChangedEventArgs args) { PerformGlobalSave(); }

    /// <summary>
    /// These generic handlers, like BackupRetentionComboBox_SelectionChanged, all run the full save
    /// no matter which control fired them.
    /// </summary>
    public void OnSettingChanged(object sender, RoutedEventArgs e) { PerformGlobalSave(); }

    public void OnSettingInputChanged(object sender, TextChangedEventArgs e) { PerformGlobalSave(); }

    public void OnSettingSelectionChanged(object sender, SelectionChangedEventArgs e) { PerformGlobalSave(); }

    public void BackupRetentionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { PerformGlobalSave(); }

    public void ComboBox_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Marks the press as handled so it stops routing to handlers further up the tree.
        e.Handled = true; 
    }

    /// <summary>
    /// Saves first, then calls Create_autorun, so the INI already holds the new autorun value when
    /// that call runs.
    /// </summary>
    public void OnAutorunSettingChanged(object sender, RoutedEventArgs e) { PerformGlobalSave(); Create_autorun(); }
}
