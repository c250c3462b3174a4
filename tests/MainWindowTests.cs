using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Xunit;
using static S302_CSHARP.Tests.TestSupport;

namespace S302_CSHARP.Tests;

public class MainWindowTests
{
    public MainWindowTests() => ResetFiles();

    private static Button ButtonWith(MainWindow window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    private static SukiToast[] Toasts(MainWindow window) => ((SukiToastManager)window.ToastManager).Toasts.ToArray();

    private static CheckBox[] RuleCheckBoxes(MainWindow window) =>
        window.Find<ScrollViewer>("rp_proxy").GetLogicalDescendants().OfType<CheckBox>().Where(c => c.Tag is string).ToArray();

    private static MainWindow OpenServiceList()
    {
        var window = Open();
        window.Find<SukiSideMenu>("SideMenu").SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void Opens_with_version_title_and_rules_grouped_under_their_groups()
    {
        var window = Open();

        Assert.Contains("Ver.14.0.02", window.Title);
        var cards = ((StackPanel)window.Find<ScrollViewer>("rp_proxy").Content!).Children.OfType<GlassCard>().ToList();
        var groupTitles = cards.Select(c => c.GetLogicalDescendants().OfType<TextBlock>().First(t => t.FontSize == 15).Text).ToArray();
        Assert.Equal(new[] { "Web", "Media", "其他服务" }, groupTitles);
        Assert.Equal(new[] { "web_docs", "web_forum", "media_images", "media_video", "misc_downloads" }, RuleCheckBoxes(window).Select(c => c.Tag));
        var date = DateTimeOffset.FromUnixTimeSeconds(1765000000).ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
        Assert.Equal($"服务列表 ({date})", window.Find<TextBlock>("ServiceListHeader").Text);
    }

    [AvaloniaFact]
    public void Ticked_rule_and_all_are_saved_and_read_back_at_next_start()
    {
        var window = OpenServiceList();
        RuleCheckBoxes(window).Single(c => (string)c.Tag! == "media_images").IsChecked = true;
        Assert.Equal("1", Setting("media_images"));
        Assert.Equal("0", Setting("web_docs"));

        window.Find<CheckBox>("AllProxyCheckBox").IsChecked = true;
        Assert.All(RuleCheckBoxes(window), c => Assert.Equal("1", Setting((string)c.Tag!)));
        window.Find<CheckBox>("AllProxyCheckBox").IsChecked = false;
        RuleCheckBoxes(window).Single(c => (string)c.Tag! == "web_forum").IsChecked = true;

        var next = Open();
        Assert.Equal(new[] { "web_forum" }, RuleCheckBoxes(next).Where(c => c.IsChecked == true).Select(c => c.Tag));
    }

    [AvaloniaFact]
    public void Settings_start_with_defaults_are_saved_on_change_and_loaded_by_a_new_window()
    {
        var window = Open();
        Assert.Equal("127.0.0.1", window.Find<TextBox>("listenIPTextBox").Text);
        Assert.Equal("1000", window.Find<TextBox>("cdnOptimal_RateLimit_TextBox").Text);
        Assert.Equal(9, window.Find<ComboBox>("BackupRetentionComboBox").SelectedIndex);
        Assert.True(window.Find<ToggleSwitch>("autoUpdateCheckBox").IsChecked);

        window.Find<TextBox>("listenIPTextBox").Type("127.0.0.2");
        window.Find<ComboBox>("ProxyMode").SelectedIndex = 1;
        window.Find<ToggleSwitch>("DNS_Mode_Setting").IsChecked = true;
        window.Find<CheckBox>("cdnOptimal_Fastly_CheckBox").IsChecked = true;
        window.Find<ComboBox>("BackupRetentionComboBox").SelectedIndex = 2;
        window.Find<ComboBox>("sslExpireComboBox").SelectedIndex = 0;
        window.Find<ComboBox>("DNS_Netfilter_ComboBox").SelectedIndex = 3;
        window.Find<ComboBox>("support_timeunit_ComboBox").SelectedIndex = 1;
        window.Find<ComboBox>("cdnListComboBox").SelectedIndex = 2;
        window.Find<ToggleSwitch>("autoUpdateCheckBox").IsChecked = false;

        Assert.Equal(("127.0.0.2", "PAC", "1", "1", "30", "1", "ufw", "day", "cdn.example.org", "0"),
            (Setting("listen_ip"), Setting("Proxy_Mode"), Setting("DNS_Mode"), Setting("CDN_optimal_Fastly"), Setting("Backup_Retention"),
             Setting("ssl_expire"), Setting("DNS_Netfilter"), Setting("support_timeunit"), Setting("CDN"), Setting("AutoUpdate")));

        var next = Open();
        Assert.Equal("127.0.0.2", next.Find<TextBox>("listenIPTextBox").Text);
        Assert.Equal(1, next.Find<ComboBox>("ProxyMode").SelectedIndex);
        Assert.Equal(2, next.Find<ComboBox>("BackupRetentionComboBox").SelectedIndex);
        Assert.Equal(3, next.Find<ComboBox>("DNS_Netfilter_ComboBox").SelectedIndex);
        Assert.Equal("cdn.example.org", next.Find<ComboBox>("cdnListComboBox").SelectedItem);
        Assert.False(next.Find<ToggleSwitch>("autoUpdateCheckBox").IsChecked);
        Assert.Equal("监听端口 + PAC 模式", next.Find<TextBlock>("Info_ProxyMode").Text);
        Assert.Equal("已开启: (1)", next.Find<TextBlock>("Info_CDN").Text);
        Assert.Equal("已开启", next.Find<TextBlock>("Info_DnsMode").Text);

        // A lookup in a missing file finds nothing, not the values of the file read before it.
        Assert.Equal("127.0.0.2", Setting("listen_ip"));
        File.Delete(PathOf("S302.ini"));
        Assert.Equal("", Setting("listen_ip"));
    }

    [AvaloniaFact]
    public void Settings_are_saved_with_a_rules_file_that_enables_no_rule()
    {
        var rules = File.ReadAllText(PathOf("S302_rules.ini"));
        File.WriteAllText(PathOf("S302_rules.ini"), rules.Replace("enabled=", "disabled="));
        try
        {
            Open().Find<TextBox>("listenIPTextBox").Type("127.0.0.4");
            Assert.Equal("127.0.0.4", Setting("listen_ip"));
        }
        finally
        {
            File.WriteAllText(PathOf("S302_rules.ini"), rules);
        }
    }

    [AvaloniaFact]
    public void Rate_limit_keeps_digits_only_and_at_most_10000()
    {
        var box = Open().Find<TextBox>("cdnOptimal_RateLimit_TextBox");
        box.Type("12a3");
        Assert.Equal("123", box.Text);
        Assert.Equal("123", Setting("CDN_optimal_RateLimit"));
        box.Type("99999");
        Assert.Equal("10000", box.Text);
        Assert.Equal("10000", Setting("CDN_optimal_RateLimit"));
    }

    [AvaloniaFact]
    public void Summary_button_jumps_to_the_settings_page()
    {
        var window = Open();
        window.Find<Button>("Btn_Info_CDN").Press();
        Assert.Equal("设置", ((SukiSideMenuItem)window.Find<SukiSideMenu>("SideMenu").SelectedItem!).Header);
    }

    [AvaloniaFact]
    public async Task Log_shows_the_last_1000_lines_or_the_whole_log()
    {
        File.WriteAllLines(PathOf("S302.log"), Enumerable.Range(1, 1500).Select(i => $"[2026/01/01 00:00:00.000] line {i}"));
        var window = Open();
        var log = window.Find<TextBox>("LogTextBox");
        await Until(() => !string.IsNullOrEmpty(log.Text));
        Assert.DoesNotContain("] line 500\n", log.Text);
        Assert.EndsWith("] line 1500\n", log.Text);

        window.Find<RadioButton>("LogAllRadioButton").IsChecked = true;
        Assert.StartsWith("[2026/01/01 00:00:00.000] line 1\n", log.Text);

        File.AppendAllText(PathOf("S302.log"), "[2026/01/01 00:00:01.000] followed\n");
        await Until(() => log.Text!.EndsWith("followed\n"));
    }

    [AvaloniaFact]
    public async Task Log_already_there_at_start_shows_each_line_once()
    {
        File.WriteAllText(PathOf("S302.log"), "alpha\nbeta\ngamma\n");
        // With the UI thread busy, the poll timer reads beside the start-up read before that one
        // has moved its offset on.
        var window = Open(busyMs: 1000);
        await Task.Delay(1000);
        await Until(() => true);
        Assert.Equal("alpha\nbeta\ngamma\n", window.Find<TextBox>("LogTextBox").Text);
    }

    [AvaloniaFact]
    public async Task Editor_opens_the_template_saves_and_goes_back_to_settings()
    {
        var window = Open();
        ButtonWith(window, "重定向黑名单").Press();
        var editor = window.Find<SimpleTextEditor>("CustomFileEditor");
        Assert.True(editor.IsVisible);
        Assert.False(window.Find<ScrollViewer>("SettingsScrollViewer").IsVisible);
        var text = editor.FindControl<TextBox>("ContentTextBox")!;
        Assert.StartsWith("# CDN重定向域名黑名单", text.Text);

        text.Text = "blocked.example.com";
        editor.FindControl<Button>("SaveButton")!.Press();
        await Until(() => File.Exists(PathOf("dns_blacklist.txt")) && File.ReadAllText(PathOf("dns_blacklist.txt")) == "blocked.example.com");

        editor.FindControl<Button>("BackButton")!.Press();
        Assert.False(editor.IsVisible);
        Assert.True(window.Find<ScrollViewer>("SettingsScrollViewer").IsVisible);
    }

    [AvaloniaFact]
    public void Editor_search_goes_forward_and_back_with_wrap_and_clears_highlights()
    {
        File.WriteAllText(PathOf("dns_hosts.txt"), "abc x abc x abc");
        var window = Open();
        ButtonWith(window, "自定义DNS重定向").Press();
        var editor = window.Find<SimpleTextEditor>("CustomFileEditor");
        var text = editor.FindControl<TextBox>("ContentTextBox")!;
        var search = editor.FindControl<TextBox>("SearchTextBox")!;
        var highlights = editor.FindControl<TextBlock>("HighlightTextBlock")!;
        search.Text = "ABC";

        var starts = new[] { "SearchNextButton", "SearchNextButton", "SearchPrevButton", "SearchPrevButton" }
            .Select(name => { editor.FindControl<Button>(name)!.Press(); return text.SelectionStart; }).ToArray();
        Assert.Equal(new[] { 0, 6, 0, 12 }, starts);
        Assert.NotEmpty(highlights.Inlines!);

        search.Type("");
        Assert.Empty(highlights.Inlines!);
    }

    [AvaloniaFact]
    public void Reset_root_certificate_deletes_its_files()
    {
        File.WriteAllText(PathOf("steamcommunityCA.pem"), "pem");
        File.WriteAllText(PathOf("steamcommunityCA.key"), "key");
        var window = Open();
        var button = ButtonWith(window, "重置根证书");
        button.Command!.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
        Assert.False(File.Exists(PathOf("steamcommunityCA.pem")) || File.Exists(PathOf("steamcommunityCA.key")));
        Assert.Contains(Toasts(window), t => t.Title == "成功");
    }

    [AvaloniaFact]
    public void Reset_settings_asks_first_and_cancel_keeps_everything()
    {
        var window = Open();
        window.Find<TextBox>("listenIPTextBox").Type("127.0.0.3");
        ButtonWith(window, "重置所有设置").Press();
        var dialogs = ((SukiDialogManager)window.DialogManager).Dialogs;
        var dialog = Assert.Single(dialogs);
        Assert.Equal("⚠️ 确认重置", dialog.Title);

        dialog.Buttons.Children.OfType<Button>().First(b => b.Content as string == "取消").Press();
        Assert.Empty(dialogs);
        Assert.Equal("127.0.0.3", Setting("listen_ip"));
    }

    [AvaloniaFact]
    public void Theme_toggle_switches_the_variant_and_saves_it()
    {
        var window = Open();
        var before = Application.Current!.ActualThemeVariant;
        window.Find<Button>("ThemeToggleButton").Press();
        var expected = before == ThemeVariant.Light ? ThemeVariant.Dark : ThemeVariant.Light;
        Assert.Equal(expected, Application.Current.ActualThemeVariant);
        Assert.Equal(expected.ToString(), Setting("Theme"));
        Assert.Equal(expected == ThemeVariant.Dark ? "暗色主题" : "亮色主题", window.Find<TextBlock>("Info_Theme").Text);
        window.Find<Button>("ThemeToggleButton").Press();
        Assert.Equal(before, Application.Current.ActualThemeVariant);
    }

    [AvaloniaFact]
    public async Task Copy_buttons_put_the_proxy_strings_on_the_clipboard()
    {
        var window = Open();
        ButtonWith(window, "Bash").Press();
        await Until(() => Toasts(window).Any(t => t.Title == "成功"));
        Assert.Equal("export HTTP_PROXY=\"http://127.0.0.1:80\"; export HTTPS_PROXY=\"http://127.0.0.1:80\"",
            await TopLevel.GetTopLevel(window)!.Clipboard!.TryGetTextAsync());

        // The command prompt keeps quotes that stand inside the value, so they hold the whole assignment.
        ((SukiToastManager)window.ToastManager).Toasts.Clear();
        ButtonWith(window, "CMD").Press();
        await Until(() => Toasts(window).Any(t => t.Title == "成功"));
        Assert.Equal("set \"HTTP_PROXY=http://127.0.0.1:80\" & set \"HTTPS_PROXY=http://127.0.0.1:80\"",
            await TopLevel.GetTopLevel(window)!.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task Start_without_settings_and_cdn_test_while_stopped_are_refused()
    {
        var window = Open();
        window.Find<Button>("StartServiceButton").Press();
        await Until(() => Toasts(window).Any(t => t.Title == "错误"));
        window.Find<Button>("RefreshCDNButton").Press();
        await Until(() => Toasts(window).Any(t => t.Title == "操作无效"));
        Assert.False(File.Exists(PathOf("S302.exit")));
        Assert.Equal("启动服务", window.StartLabel());
    }
}
