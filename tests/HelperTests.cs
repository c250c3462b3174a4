using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using S302_CSHARP.Helpers;
using Xunit;
using static S302_CSHARP.Tests.TestSupport;

namespace S302_CSHARP.Tests;

public class HelperTests
{
    private const string Unit = "/etc/systemd/system/s302.service";

    [AvaloniaFact]
    public void Background_service_radio_makes_an_enabled_unit_and_none_removes_it()
    {
        ResetFiles();
        var window = Open();
        window.Find<RadioButton>("autorunNoGuiRadioButton").IsChecked = true;
        Assert.Equal("2", Setting("autorun"));
        var unit = File.ReadAllText(Unit);
        Assert.Contains($"ExecStart=\"{PathOf("steamcommunity_302.cli")}\" run", unit);
        Assert.Contains($"WorkingDirectory={AppDomain.CurrentDomain.BaseDirectory}", unit);
        Assert.True(File.Exists("/etc/systemd/system/multi-user.target.wants/s302.service"));

        window.Find<RadioButton>("autorunNoneRadioButton").IsChecked = true;
        Assert.Equal("0", Setting("autorun"));
        Assert.False(File.Exists(Unit));
        Assert.False(File.Exists("/etc/systemd/system/multi-user.target.wants/s302.service"));
    }

    [Fact]
    public void Sync_copies_one_sided_files_across_and_the_newer_over_the_older()
    {
        var app = Directory.CreateTempSubdirectory().FullName;
        var work = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(app, "S302_rules.ini"), "rules");
        File.WriteAllText(Path.Combine(work, "S302.ini"), "settings");
        File.WriteAllText(Path.Combine(app, "pac_user.txt"), "old");
        File.WriteAllText(Path.Combine(work, "pac_user.txt"), "new");
        File.SetLastWriteTimeUtc(Path.Combine(app, "pac_user.txt"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(app, "dns_hosts.txt"), "newer");
        File.WriteAllText(Path.Combine(work, "dns_hosts.txt"), "older");
        File.SetLastWriteTimeUtc(Path.Combine(work, "dns_hosts.txt"), DateTime.UtcNow.AddHours(-1));

        ConfigurationSyncHelper.SyncConfigurationFiles(app, work);

        Assert.Equal("rules", File.ReadAllText(Path.Combine(work, "S302_rules.ini")));
        Assert.Equal("settings", File.ReadAllText(Path.Combine(app, "S302.ini")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "pac_user.txt")));
        Assert.Equal("newer", File.ReadAllText(Path.Combine(work, "dns_hosts.txt")));
        Assert.False(File.Exists(Path.Combine(work, "dns_blacklist.txt")));
    }
}
