using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(S302_CSHARP.Tests.TestSupport))]
// Every test shares the program's files beside the executable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S302_CSHARP.Tests;

public static class TestSupport
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static readonly List<MainWindow> OpenWindows = new();

    public static string PathOf(string fileName) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

    /// <summary>Removes the files that the program and the backend leave, so each test starts clean.</summary>
    public static void ResetFiles()
    {
        // Windows of earlier tests stay open (closing one ends the process on Linux). Their radio
        // groups would still answer to the next window's radios while it loads, so they are cut off.
        Dispatcher.UIThread.RunJobs();
        foreach (var old in OpenWindows)
            foreach (var radio in old.GetLogicalDescendants().OfType<RadioButton>()) radio.GroupName = null;
        foreach (var name in new[] { "S302.ini", "S302.log", "S302.exit", "S302.run", "S302.lock", "pac_user.txt", "dns_hosts.txt", "dns_blacklist.txt" })
            File.Delete(PathOf(name));
    }

    /// <summary>Opens the main window as the app does, and lets its start-up jobs run; busyMs keeps
    /// the UI thread busy first, as on a loaded machine.</summary>
    public static MainWindow Open(int busyMs = 0)
    {
        var window = new MainWindow();
        OpenWindows.Add(window);
        System.Threading.Thread.Sleep(busyMs);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Sets a text box's text and lets its TextChanged handlers run.</summary>
    public static void Type(this TextBox box, string text)
    {
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    public static T Find<T>(this MainWindow window, string name) where T : Control => window.FindControl<T>(name)!;

    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static string Setting(string key) => IniParser.ini_load(PathOf("S302.ini"), "Setting", key);

    /// <summary>Runs the UI thread until the condition holds, failing after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
        }
    }

    public static string StartLabel(this MainWindow window) =>
        ((TextBlock)((StackPanel)window.Find<Button>("StartServiceButton").Content!).Children[1]).Text!;
}
