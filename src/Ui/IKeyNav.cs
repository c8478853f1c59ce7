using System.Windows.Input;

namespace NorriVik.Ui;

/// <summary>Keyboard/remote navigation inside a section; MainWindow hands it the keys it doesn't take itself.</summary>
public interface IKeyNav
{
    void FocusEnter();

    /// <summary>False when the key was not handled: it falls through to the main window and the rail.</summary>
    bool HandleKey(Key key);
}
