/*
 * Stand-in for SukiUI's theme: brings the Fluent theme with the two resources the program reads, and
 * switches the application between its light and dark variants.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using SukiUI.Controls;

namespace SukiUI;

public class SukiTheme : Styles
{
    private static SukiTheme? _instance;

    public SukiTheme()
    {
        _instance = this;
        Add(new FluentTheme());
        Resources["SukiPrimaryColor"] = Color.Parse("#2F6FDB");
        Resources["SukiLowText"] = new SolidColorBrush(Color.Parse("#808080"));
        // The card look of GlassCard: a faint fill, a thin border and round corners in both variants.
        Add(new Style(x => x.OfType<GlassCard>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#18808080"))),
                new Setter(TemplatedControl.BorderBrushProperty, new SolidColorBrush(Color.Parse("#40808080"))),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15)),
            }
        });
    }

    public static SukiTheme GetInstance() => _instance ?? new SukiTheme();

    public ThemeVariant ActiveBaseTheme => Application.Current?.ActualThemeVariant ?? ThemeVariant.Light;

    public void ChangeBaseTheme(ThemeVariant variant)
    {
        if (Application.Current != null) Application.Current.RequestedThemeVariant = variant;
    }
}
