/*
 * Maps bound values to WPF Visibility: booleans, inverted booleans, non-blank strings and non-null
 * objects each choose Visible or Collapsed, and only the plain boolean converter converts back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NorriVik.Ui;

/// <summary>bool → Visibility.</summary>
public class BoolToVisConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true shows the element; false, null or any non-boolean value collapses it, so
    /// it takes no layout space.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only Visible maps back to true; Hidden, Collapsed and non-Visibility values all give false.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        v is Visibility vis && vis == Visibility.Visible;
}

/// <summary>Обратно на BoolToVis.</summary>
public class InverseBoolToVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Показва елемента само ако низът е непразен.</summary>
public class NotEmptyToVisConverter : IValueConverter
{
    /// <summary>
    /// The as-cast turns non-string values into null, so a number collapses the element just like
    /// blank text.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        !string.IsNullOrWhiteSpace(v as string) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Показва елемента само ако стойността не е null.</summary>
public class NullToVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v != null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
