/*
 * At startup, applies the saved accent colour and initialises AppState.Engine, then disposes the
 * engine on exit. ApplyAccent ignores strings that don't parse and leaves the current brushes in
 * place.
 */
using System.Windows;
using System.Windows.Media;
using NorriVik.Core;

namespace NorriVik;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        ApplyAccent(Store.Settings.Accent);
        AppState.Engine.Init();
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppState.Engine.Dispose();
        base.OnExit(e);
    }

    /// <summary>Replaces the Accent and AccentDim brushes; DynamicResource users repaint.</summary>
    public static void ApplyAccent(string hex)
    {
        Color c;
        // An unparsable string returns early and leaves both brushes unchanged.
        try { c = (Color)ColorConverter.ConvertFromString(hex); }
        catch { return; }
        Current.Resources["Accent"] = new SolidColorBrush(c);
        // Alpha 0x40 is about 25% opacity; for example, "#26C6DA" gives #4026C6DA.
        Current.Resources["AccentDim"] = new SolidColorBrush(Color.FromArgb(0x40, c.R, c.G, c.B));
    }
}
