/*
 * Loads the S302.ini settings into the main window's controls, then fills a dashboard of text
 * blocks that summarises them. Load_S302 finds each control by name, reads one key from the
 * "Setting" section, and turns it into a checked state, text or selected index, with defaults for
 * empty or unrecognised values. It ends by calling UpdateDashboardStatus, which mostly reads back
 * the controls just filled, so the order matters. The DNS mode and theme summaries come straight
 * from the file instead. A control that is not found is either passed over or treated as
 * unchecked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using Avalonia.Layout;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using SukiUI.Controls;
using Avalonia.Media;
using S302_CSHARP.Helpers;
using Avalonia.Styling;

namespace S302_CSHARP;

public partial class MainWindow : SukiWindow
{
    /// <summary>
    /// Rebuilds every dashboard text from the current state of the settings controls, so it can be
    /// called again after the user changes something. Each line is independent, but they all share
    /// one try block: an exception at any step stops the remaining updates silently and leaves
    /// those lines showing their old text.
    /// </summary>
    private void UpdateDashboardStatus()
    {
        try
        {
            // Only the DNS mode, the theme and the upstream-domain fallback read this file. Every
            // other line reflects the controls, including edits that have not been saved.
            string ini_path = WorkingDirectoryHelper.GetFilePath("S302.ini");

            // 监听IP
            var listenIPTextBox = this.FindControl<TextBox>("listenIPTextBox");
            var infoListenIP = this.FindControl<TextBlock>("Info_ListenIP");
            // The fallback applies only when the text box is missing or its Text is null. An empty
            // text box shows an empty line.
            if (infoListenIP != null) infoListenIP.Text = listenIPTextBox?.Text ?? "127.0.0.1";

            // 代理模式
            var proxyMode = this.FindControl<ComboBox>("ProxyMode");
            var infoProxyMode = this.FindControl<TextBlock>("Info_ProxyMode");
            if (infoProxyMode != null && proxyMode != null)
            {
                string proxyText = "未设置";
                // These index checks must match the mapping in Load_S302, where PAC is 1 and Proxy
                // is 2. Index 0, no selection (-1) and any other index all show the disabled text.
                if (proxyMode.SelectedIndex == 1) proxyText = "监听端口 + PAC 模式";
                else if (proxyMode.SelectedIndex == 2) proxyText = "监听端口 + 全局代理";
                else proxyText = "禁用 / 不处理";
                infoProxyMode.Text = proxyText;
            }

            // 自动修改 Hosts
            var autoModifyHostsCheckBox = this.FindControl<ToggleSwitch>("autoModifyHostsCheckBox");
            var infoAutoHosts = this.FindControl<TextBlock>("Info_AutoHosts");
            if (infoAutoHosts != null)
                infoAutoHosts.Text = (autoModifyHostsCheckBox?.IsChecked == true) ? "已开启" : "已禁用";

            // 自定义 DNS 优化
            var infoDnsMode = this.FindControl<TextBlock>("Info_DnsMode");
            if (infoDnsMode != null)
            {
                // This is read from the file, not from the DNS_Mode_Setting toggle, so toggling it
                // without saving does not change this line. Only the exact string "1" counts as
                // on.
                string dnsMode = IniParser.ini_load(ini_path, "Setting", "DNS_Mode");
                infoDnsMode.Text = (dnsMode == "1") ? "已开启" : "已禁用";
            }

            // 自动修改系统代理
            var autoModifyProxyCheckBox = this.FindControl<ToggleSwitch>("autoModifyProxyCheckBox");
            var infoAutoProxy = this.FindControl<TextBlock>("Info_AutoProxy");
            if (infoAutoProxy != null)
                infoAutoProxy.Text = (autoModifyProxyCheckBox?.IsChecked == true) ? "已开启" : "已禁用";

            // CDN自动优选
            var cdnAkamai = this.FindControl<CheckBox>("cdnOptimal_Akamai_CheckBox");
            var cdnCloudfront = this.FindControl<CheckBox>("cdnOptimal_Cloudfront_CheckBox");
            var cdnCloudflare = this.FindControl<CheckBox>("cdnOptimal_Cloudflare_CheckBox");
            var cdnFastly = this.FindControl<CheckBox>("cdnOptimal_Fastly_CheckBox");
            var infoCdn = this.FindControl<TextBlock>("Info_CDN");
            if (infoCdn != null)
            {
                // Names are added in a fixed order. For example, with Akamai and Fastly checked,
                // the text shows the count 2 and the button tooltip lists "Akamai, Fastly".
                var enabledCdns = new List<string>();
                if (cdnAkamai?.IsChecked == true) enabledCdns.Add("Akamai");
                if (cdnCloudfront?.IsChecked == true) enabledCdns.Add("Cloudfront");
                if (cdnCloudflare?.IsChecked == true) enabledCdns.Add("Cloudflare");
                if (cdnFastly?.IsChecked == true) enabledCdns.Add("Fastly");

                if (enabledCdns.Count > 0)
                {
                    // The button tooltip is set on both branches, so it never keeps a stale list
                    // from an earlier call.
                    infoCdn.Text = $"已开启: ({enabledCdns.Count})";
                    var btnCdn = this.FindControl<Button>("Btn_Info_CDN");
                    if (btnCdn != null) ToolTip.SetTip(btnCdn, "已开启: " + string.Join(", ", enabledCdns));
                }
                else
                {
                    infoCdn.Text = "未开启";
                    var btnCdn = this.FindControl<Button>("Btn_Info_CDN");
                    if (btnCdn != null) ToolTip.SetTip(btnCdn, "CDN自动优选设置");
                }
            }

            // 开机自启动
            var autorunGui = this.FindControl<RadioButton>("autorunGuiRadioButton");
            var autorunNoGui = this.FindControl<RadioButton>("autorunNoGuiRadioButton");
            var infoAutorun = this.FindControl<TextBlock>("Info_Autorun");
            if (infoAutorun != null)
            {
                // The GUI radio button is checked first. If neither radio button is checked,
                // including the "none" choice, the line shows disabled.
                if (autorunGui?.IsChecked == true) infoAutorun.Text = "前台运行";
                else if (autorunNoGui?.IsChecked == true) infoAutorun.Text = "后台服务";
                else infoAutorun.Text = "已禁用";
            }

            // 自动更新
            var autoUpdateCheckBox = this.FindControl<ToggleSwitch>("autoUpdateCheckBox");
            var infoAutoUpdate = this.FindControl<TextBlock>("Info_AutoUpdate");
            if (infoAutoUpdate != null)
                infoAutoUpdate.Text = (autoUpdateCheckBox?.IsChecked == true) ? "已开启" : "已禁用";

            // 开机自启动服务
            var autostartCheckBox = this.FindControl<ToggleSwitch>("autostartCheckBox");
            var infoAutoStartService = this.FindControl<TextBlock>("Info_AutoStartService");
            if (infoAutoStartService != null)
                infoAutoStartService.Text = (autostartCheckBox?.IsChecked == true) ? "已开启" : "已禁用";

            // 上游域名
            var cdnListComboBox = this.FindControl<ComboBox>("cdnListComboBox");
            var infoUpstreamDomain = this.FindControl<TextBlock>("Info_UpstreamDomain");
            if (infoUpstreamDomain != null)
            {
                // The selected item's ToString is used as is. When nothing is selected, or it
                // gives an empty string, the saved "CDN" key is used instead, and "默认" is shown
                // only if that is empty too.
                string upstreamDomain = cdnListComboBox?.SelectedItem?.ToString();
                if (string.IsNullOrEmpty(upstreamDomain))
                    upstreamDomain = IniParser.ini_load(ini_path, "Setting", "CDN");
                infoUpstreamDomain.Text = !string.IsNullOrEmpty(upstreamDomain) ? upstreamDomain : "默认";
            }

            // 支持开发
            var supportCheckBox = this.FindControl<ToggleSwitch>("support_CheckBox");
            var supportTimeUnit = this.FindControl<ComboBox>("support_timeunit_ComboBox");
            var infoSupportDev = this.FindControl<TextBlock>("Info_SupportDev");
            if (infoSupportDev != null)
            {
                if (supportCheckBox?.IsChecked == true)
                {
                    // Index 1 matches "day" in Load_S302. Every other index, including no
                    // selection, is shown as weekly.
                    infoSupportDev.Text = (supportTimeUnit?.SelectedIndex == 1) ? "已开启 (每天)" : "已开启 (每周)";
                }
                else
                {
                    infoSupportDev.Text = "已禁用";
                }
            }

            // 主题
            var infoTheme = this.FindControl<TextBlock>("Info_Theme");
            if (infoTheme != null)
            {
                // The comparison is exact and case-sensitive. For example, "light" falls through
                // to the follow-system text.
                string theme = IniParser.ini_load(ini_path, "Setting", "Theme");
                if (theme == "Light")
                    infoTheme.Text = "亮色主题";
                else if (theme == "Dark")
                    infoTheme.Text = "暗色主题";
                else
                    infoTheme.Text = "跟随系统";
            }
        }
        catch (Exception)
        {
            // 忽略异常
        }
    }
    /// <summary>
    /// Copies every saved setting onto its control. Two conventions are used: `== "1"` makes a
    /// switch default to off, and `!= "0"` makes it default to on, so only an explicit "0" disables
    /// it. Several controls are looked up early but set near the end.
    /// </summary>
    private void Load_S302()
    {
        string ini_path = WorkingDirectoryHelper.GetFilePath("S302.ini");
        // 加载基础复选框
        var autostartCheckBox = this.FindControl<ToggleSwitch>("autostartCheckBox");
        if (autostartCheckBox != null) autostartCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "autostart") == "1");
        var autoUpdateCheckBox = this.FindControl<ToggleSwitch>("autoUpdateCheckBox");
        // Any stored value other than "0", including an empty one, turns the switch on.
        if (autoUpdateCheckBox != null) autoUpdateCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "AutoUpdate") != "0"); // 默认开启自动更新

        // IPv4 设置
        var listenIPTextBox = this.FindControl<TextBox>("listenIPTextBox");
        if (listenIPTextBox != null) listenIPTextBox.Text = IniParser.ini_load(ini_path, "Setting", "listen_ip");
        // Runs after the load, so both a null and an empty stored value become the default
        // address.
        if (string.IsNullOrEmpty(listenIPTextBox?.Text) && listenIPTextBox != null) listenIPTextBox.Text = "127.0.0.1"; // 默认 IPv4

        // 开启 IP 优选
        var cdnAkamai = this.FindControl<CheckBox>("cdnOptimal_Akamai_CheckBox");
        if (cdnAkamai != null) cdnAkamai.IsChecked = (IniParser.ini_load(ini_path, "Setting", "CDN_optimal_Akamai") == "1");
        var cdnCloudfront = this.FindControl<CheckBox>("cdnOptimal_Cloudfront_CheckBox");
        if (cdnCloudfront != null) cdnCloudfront.IsChecked = (IniParser.ini_load(ini_path, "Setting", "CDN_optimal_Cloudfront") == "1");
        var cdnCloudflare = this.FindControl<CheckBox>("cdnOptimal_Cloudflare_CheckBox");
        if (cdnCloudflare != null) cdnCloudflare.IsChecked = (IniParser.ini_load(ini_path, "Setting", "CDN_optimal_Cloudflare") == "1");
        var cdnFastly = this.FindControl<CheckBox>("cdnOptimal_Fastly_CheckBox");
        if (cdnFastly != null) cdnFastly.IsChecked = (IniParser.ini_load(ini_path, "Setting", "CDN_optimal_Fastly") == "1");

        // CDN自动优选策略
        var cdnOptimalRateLimit = this.FindControl<TextBox>("cdnOptimal_RateLimit_TextBox");
        if (cdnOptimalRateLimit != null) cdnOptimalRateLimit.Text = IniParser.ini_load(ini_path, "Setting", "CDN_optimal_RateLimit");
        // Only an empty value is replaced. Non-numeric text is put into the box unchanged.
        if (string.IsNullOrEmpty(cdnOptimalRateLimit?.Text) && cdnOptimalRateLimit != null) cdnOptimalRateLimit.Text = "1000"; // 默认限制 1000
        var autoModifyHostsCheckBox = this.FindControl<ToggleSwitch>("autoModifyHostsCheckBox");
        if (autoModifyHostsCheckBox != null) autoModifyHostsCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "Auto_Modify_Hosts") != "0"); // 默认开启
        var autoBackupHostsCheckBox = this.FindControl<ToggleSwitch>("autoBackupHostsCheckBox");
        if (autoBackupHostsCheckBox != null) autoBackupHostsCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "Auto_Backup_Hosts") != "0"); // 默认开启

        var autoModifyProxyCheckBox = this.FindControl<ToggleSwitch>("autoModifyProxyCheckBox");
        if (autoModifyProxyCheckBox != null) autoModifyProxyCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "Auto_Modify_Proxy") == "1");
        // These four controls are only looked up here and are set further down, after the DNS and
        // log settings.
        var supportCheckBox = this.FindControl<ToggleSwitch>("support_CheckBox");
        var supportTimeUnit = this.FindControl<ComboBox>("support_timeunit_ComboBox");
        var autorunGui = this.FindControl<RadioButton>("autorunGuiRadioButton");
        var autorunNoGui = this.FindControl<RadioButton>("autorunNoGuiRadioButton");
        var dnsModeToggle = this.FindControl<ToggleSwitch>("DNS_Mode_Setting"); // DNS 功能
        if (dnsModeToggle != null) dnsModeToggle.IsChecked = (IniParser.ini_load(ini_path, "Setting", "DNS_Mode") == "1");

        // DNS 子功能
        var dnsCdnRedirectToggle = this.FindControl<ToggleSwitch>("DNS_CDN_Redirect_CheckBox");
        if (dnsCdnRedirectToggle != null) dnsCdnRedirectToggle.IsChecked = (IniParser.ini_load(ini_path, "Setting", "DNS_CDN_Redirect") == "1");
        var dnsLogToggle = this.FindControl<ToggleSwitch>("DNS_Log_CheckBox");
        if (dnsLogToggle != null) dnsLogToggle.IsChecked = (IniParser.ini_load(ini_path, "Setting", "DNS_Log") == "1");

        // 退出时同时停止后端
        var syncExitBackendToggle = this.FindControl<ToggleSwitch>("syncExitBackendCheckBox");
        // 最小化到系统托盘区
        var autoMinimizeToTrayCheckBox = this.FindControl<ToggleSwitch>("autoMinimizeToTrayCheckBox");
        // 备份文件数
        var backupRetentionComboBox = this.FindControl<ComboBox>("BackupRetentionComboBox");

        // 不自动运行
        var autorunNoneRadioButton = this.FindControl<RadioButton>("autorunNoneRadioButton");

        // 控制日志清空开关
        var autoClearLogCheckBox = this.FindControl<ToggleSwitch>("AutoClearLogCheckBox");
        if (autoClearLogCheckBox != null) autoClearLogCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "AutoClearLog") == "1"); // 默认关闭
        // 控制日志文件清空大小
        var autoClearLogSizeComboBox = this.FindControl<ComboBox>("AutoClearLogSizeComboBox");
        if (autoClearLogSizeComboBox != null)
        {
            string clearLogSize = IniParser.ini_load(ini_path, "Setting", "AutoClearLog_size");
            // The stored size must match one of these two strings exactly. Anything else,
            // including an empty value, selects the third entry.
            if (clearLogSize == "104857600") autoClearLogSizeComboBox.SelectedIndex = 0;
            else if (clearLogSize == "1073741824") autoClearLogSizeComboBox.SelectedIndex = 1;
            else autoClearLogSizeComboBox.SelectedIndex = 2; // 默认 5GB
        }
        // 启用域名优化时，自动注入Hosts
        var dnsCustomHostsToggle = this.FindControl<ToggleSwitch>("DNS_Custom_Hosts_CheckBox");
        if (dnsCustomHostsToggle != null) dnsCustomHostsToggle.IsChecked = (IniParser.ini_load(ini_path, "Setting", "DNS_Custom_Hosts") == "1"); // 默认关

        // 控制 DNS_Netfilter 开关
        var dnsNetfilterGrid = this.FindControl<Grid>("DNS_Netfilter_Setting_Grid");
        var dnsNetfilterSeparator = this.FindControl<Border>("DNS_Netfilter_Separator");
        var dnsNetfilterComboBox = this.FindControl<ComboBox>("DNS_Netfilter_ComboBox");
        // The netfilter row is shown only on Linux. Unknown or empty values select index 0.
        if (OperatingSystem.IsLinux())
        {
            if (dnsNetfilterGrid != null) dnsNetfilterGrid.IsVisible = true;
            if (dnsNetfilterSeparator != null) dnsNetfilterSeparator.IsVisible = true;
            if (dnsNetfilterComboBox != null)
            {
                string nf = IniParser.ini_load(ini_path, "Setting", "DNS_Netfilter");
                dnsNetfilterComboBox.SelectedIndex = nf switch { "nftables" => 1, "firewalld" => 2, "ufw" => 3, _ => 0 };
            }
        }
        else
        {
            // On other systems the row is hidden and its combo box is left untouched, so its
            // selection means nothing there.
            if (dnsNetfilterGrid != null) dnsNetfilterGrid.IsVisible = false;
            if (dnsNetfilterSeparator != null) dnsNetfilterSeparator.IsVisible = false;
        }

        // 控制 DNS_Upstream 开关
        var dnsUpstreamGrid = this.FindControl<Grid>("DNS_Upstream_Setting_Grid");
        var dnsUpstreamSeparator = this.FindControl<Border>("DNS_Upstream_Separator");
        var dnsUpstreamTextBox = this.FindControl<TextBox>("UpstreamDNSTextBox");
        // Unlike the netfilter row, there is no else branch here, so on non-macOS systems the row
        // keeps whatever visibility the layout gives it.
        if (OperatingSystem.IsMacOS())
        {
            if (dnsUpstreamGrid != null) dnsUpstreamGrid.IsVisible = true;
            if (dnsUpstreamSeparator != null) dnsUpstreamSeparator.IsVisible = true;
            if (dnsUpstreamTextBox != null)
            {
                string upstreamDns = IniParser.ini_load(ini_path, "Setting", "UpstreamDNS");
                // An empty stored value is replaced by this comma-separated list of address:port
                // pairs. The result is written to the box, not back to the file.
                if (string.IsNullOrEmpty(upstreamDns))
                {
                    upstreamDns = "223.5.5.5:53,119.29.29.29:53,223.6.6.6:53,119.28.28.28:53";
                }
                dnsUpstreamTextBox.Text = upstreamDns;
            }
        }

        // Defaults to on unless the value is "0". The time unit maps "day" to index 1 and anything
        // else to index 0, which is weekly on the dashboard.
        if (supportCheckBox != null) supportCheckBox.IsChecked = (IniParser.ini_load(ini_path, "Setting", "support") != "0");
        string supportUnit = IniParser.ini_load(ini_path, "Setting", "support_timeunit");
        if (supportTimeUnit != null) supportTimeUnit.SelectedIndex = (supportUnit == "day") ? 1 : 0;

        // All three radio buttons are set explicitly, so exactly one ends up checked: "1" is GUI,
        // "2" is no GUI, and any other value, including empty, is none.
        string autorun = IniParser.ini_load(ini_path, "Setting", "autorun");
        if (autorunGui != null) autorunGui.IsChecked = (autorun == "1");
        if (autorunNoGui != null) autorunNoGui.IsChecked = (autorun == "2");
        if (autorunNoneRadioButton != null) autorunNoneRadioButton.IsChecked = (autorun != "1" && autorun != "2");
        if (syncExitBackendToggle != null) syncExitBackendToggle.IsChecked = (IniParser.ini_load(ini_path, "Setting", "Sync_Exit_Backend") == "1");

        // 最小化托盘区
        string minimizeToTray = IniParser.ini_load(ini_path, "Setting", "Auto_Minimize_To_Tray");
        // The value is kept in the window's field as well as on the toggle, so code using the
        // field does not depend on the toggle existing.
        _autoMinimizeToTray = minimizeToTray != "0"; // 默认最小化到托盘
        if (autoMinimizeToTrayCheckBox != null) autoMinimizeToTrayCheckBox.IsChecked = _autoMinimizeToTray;

        // 备份文件数
        if (backupRetentionComboBox != null)
        {
            string backupRetention = IniParser.ini_load(ini_path, "Setting", "Backup_Retention");
            if (!string.IsNullOrEmpty(backupRetention) && int.TryParse(backupRetention, out int val))
            {
                // Integer division maps multiples of ten to entries 0–9. For example, "30" gives
                // 30/10-1 = 2, "15" gives 0, while "5" gives -1 and "200" gives 19, both outside
                // the range.
                int index = (val / 10) - 1;
                if (index >= 0 && index <= 9)
                    backupRetentionComboBox.SelectedIndex = index;
                else
                    backupRetentionComboBox.SelectedIndex = 9; // 最大值 100
            }
            else
            {
                // Empty or non-numeric values fall back to the last entry, as out-of-range numbers
                // do.
                backupRetentionComboBox.SelectedIndex = 9; // 默认最大值 100
            }
        }

        // 证书过期时间选择器
        var sslExpireComboBox = this.FindControl<ComboBox>("sslExpireComboBox");
        string sslExpire = IniParser.ini_load(ini_path, "Setting", "ssl_expire");
        if (sslExpireComboBox != null)
        {
            // Only "1" selects the first entry. Every other value selects index 1.
            sslExpireComboBox.SelectedIndex = (sslExpire == "1") ? 0 : 1; // 默认自定义证书
        }

        // 代理模式选择器
        var proxyMode = this.FindControl<ComboBox>("ProxyMode");
        string proxyModeStr = IniParser.ini_load(ini_path, "Setting", "Proxy_Mode");
        if (proxyMode != null)
        {
            // These indices are the ones UpdateDashboardStatus turns into text: 1 for PAC, 2 for
            // global, and anything else for disabled.
            if (proxyModeStr == "PAC") proxyMode.SelectedIndex = 1;
            else if (proxyModeStr == "Proxy") proxyMode.SelectedIndex = 2;
            else proxyMode.SelectedIndex = 0; // 默认 None
        }
        // Must stay last, because the dashboard reads the state of the controls set above.
        UpdateDashboardStatus();
    }
}
