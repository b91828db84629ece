using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer;

/// <summary>
/// Visible when the bound flag is true ("!" as parameter: false) or, with a page key as parameter,
/// when the bound page or admin section is that key or renders it (PageCatalog.Canonical aliases).
/// </summary>
public sealed class ShowWhen : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (parameter switch
        {
            "!" => value is not true,
            string page => value is string key && (key == page || PageCatalog.Canonical(key) == page),
            _ => value is true,
        })
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
