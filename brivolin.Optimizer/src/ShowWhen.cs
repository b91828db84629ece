using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer;

/// <summary>
/// Visible when the bound flag is true ("!" as parameter: false) or, with page keys as parameter
/// ("A,B"), when the bound page or admin section is one of them or renders it (PageCatalog.Canonical).
/// </summary>
public sealed class ShowWhen : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (parameter switch
        {
            "!" => value is not true,
            string pages => value is string key && pages.Split(',').Any(p => p == key || p == PageCatalog.Canonical(key)),
            _ => value is true,
        })
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
