/*
 * The application: loads the theme and icon resources from App.axaml, applies the theme saved in
 * S302.ini and opens MainWindow as the desktop main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using S302_CSHARP.Helpers;
using SukiUI;

namespace S302_CSHARP;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // ThemeToggle_Click saves Light or Dark; anything else follows the system.
        var theme = IniParser.ini_load(WorkingDirectoryHelper.GetFilePath("S302.ini"), "Setting", "Theme");
        if (theme == "Light") SukiTheme.GetInstance().ChangeBaseTheme(ThemeVariant.Light);
        else if (theme == "Dark") SukiTheme.GetInstance().ChangeBaseTheme(ThemeVariant.Dark);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
