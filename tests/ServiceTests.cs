/*
 * Drives the headless main window through starting, reloading, CDN testing, autostart and tray
 * control of the backend, then checks the window's controls and S302.log. Each test gets freshly
 * reset files, opens a window through TestSupport, and polls with Until until the UI or log
 * reaches the expected state. OpenAndStart and Stop are used in pairs, so a test ends with no
 * backend process running.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SukiUI.Dialogs;
using Xunit;
using static S302_CSHARP.Tests.TestSupport;

namespace S302_CSHARP.Tests;

/// <summary>
/// Starts the backend stand-in the way the program does on Linux (sudo setsid), so these need sudo.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the shared files are deleted before every
    /// test.
    /// </summary>
    public ServiceTests() => ResetFiles();

    /// <summary>
    /// Returns an empty string until the backend creates the log, so Contains checks inside Until
    /// stay false instead of throwing.
    /// </summary>
    private static string Log() => File.Exists(PathOf("S302.log")) ? File.ReadAllText(PathOf("S302.log")) : "";

    /// <summary>
    /// Matches by process name, so any such process on the machine counts, not only the one this
    /// window started.
    /// </summary>
    private static bool BackendLeft() => Process.GetProcessesByName("steamcommunity_302.cli").Any();

    private static async Task<MainWindow> OpenAndStart()
    {
        // Turns on one service before the window loads, giving the first test a service name to
        // wait for in the log box.
        IniParser.IniWrite(PathOf("S302.ini"), "Setting", "web_docs", "1");
        var window = Open();
        window.Find<Button>("StartServiceButton").Press();
        await Until(() => window.StartLabel() == "停止服务");
        return window;
    }

    private static async Task Stop(MainWindow window)
    {
        window.Find<Button>("StartServiceButton").Press();
        // Waits for the process to disappear as well as the label, so the next test cannot see
        // this backend.
        await Until(() => window.StartLabel() == "启动服务" && !BackendLeft());
    }

    [AvaloniaFact]
    public async Task Start_then_stop_follows_the_backend()
    {
        var window = await OpenAndStart();
        Assert.True(window.Find<Button>("ReloadServiceButton").IsVisible);
        Assert.True(window.Find<Button>("RefreshCDNButton").IsEnabled);
        await Until(() => window.Find<TextBox>("LogTextBox").Text?.Contains("服务: web_docs") == true);

        await Stop(window);
        Assert.False(window.Find<Button>("ReloadServiceButton").IsVisible);
        Assert.False(window.Find<Button>("RefreshCDNButton").IsEnabled);
        Assert.Contains("收到退出指令", Log());
    }

    [AvaloniaFact]
    public async Task Reload_and_cdn_test_reach_the_backend_and_a_critical_error_alerts_once()
    {
        var window = await OpenAndStart();
        try
        {
            IniParser.IniWrite(PathOf("S302.ini"), "Setting", "media_video", "1");
            window.Find<Button>("ReloadServiceButton").Press();
            await Until(() => Log().Contains("服务: web_docs media_video"));
            window.Find<Button>("RefreshCDNButton").Press();
            await Until(() => Log().Contains("收到CDN优选测速请求"));

            // Holds the live dialog list, so later counts reflect dialogs opened after this line.
            var dialogs = ((SukiDialogManager)window.DialogManager).Dialogs;
            File.AppendAllText(PathOf("S302.log"), "[2026/01/28 17:51:09.902] 发生关键错误(可能导致302无法正常工作)\n");
            await Until(() => dialogs.Count == 1);
            // The dialog body's second child carries the message, and the timestamp ties it to the
            // line just appended.
            Assert.Contains("[2026/01/28 17:51:09.902]", ((TextBlock)((ContentControl)((StackPanel)dialogs[0].Child!).Children[1]).Content!).Text);
            File.AppendAllText(PathOf("S302.log"), "[2026/01/28 17:51:10.000] 发生关键错误(可能导致302无法正常工作)\n");
            // Gives the log watcher time to pick up the second error line, which must not open
            // another dialog.
            await Task.Delay(1500);
            await Until(() => true);
            Assert.Single(dialogs);
        }
        finally
        {
            // Stops the backend even when an assertion above fails.
            await Stop(window);
        }
    }

    [AvaloniaFact]
    public async Task Autostart_starts_the_service_when_the_program_starts()
    {
        // Lets the start-up checks of earlier windows pass before autostart is switched on.
        await Task.Delay(1500);
        await Until(() => true);
        IniParser.IniWrite(PathOf("S302.ini"), "Setting", "autostart", "1");
        // A lock file left by an earlier run: a start-up status check that collides with another
        // on it reads as running, and autostart then takes the stop branch.
        File.WriteAllText(PathOf("S302.lock"), "");
        var window = Open();
        await Until(() => Log().Contains("服务已启动"));
        await Until(() => window.StartLabel() == "停止服务");
        await Stop(window);
    }

    [AvaloniaFact]
    public async Task Tray_menu_starts_and_stops_the_service_and_follows_it()
    {
        IniParser.IniWrite(PathOf("S302.ini"), "Setting", "web_docs", "1");
        // Earlier windows keep their tray icons, so the count taken before opening marks where the
        // new window's icon lands.
        var before = TrayIcon.GetIcons(Application.Current!)?.Count ?? 0;
        var window = Open();
        await Until(() => TrayIcon.GetIcons(Application.Current!)?.Count > before);
        // The second menu entry is the start/stop item, whose header follows the service state.
        var item = (NativeMenuItem)TrayIcon.GetIcons(Application.Current!)![before].Menu!.Items[1];
        Assert.Equal("启动服务", item.Header);

        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        await Until(() => Log().Contains("服务已启动") && item.Header == "停止服务");
        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        await Until(() => item.Header == "启动服务" && !BackendLeft());
        // A stop made from the tray must also reset the window's start button.
        Assert.Equal("启动服务", window.StartLabel());
    }
}
