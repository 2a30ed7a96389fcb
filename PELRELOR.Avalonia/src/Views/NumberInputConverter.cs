/*
 * Converts bound values to the requested type in both directions using the binding culture. When
 * conversion fails it returns BindingOperations.DoNothing, so the binding leaves the other side
 * unchanged instead of pushing an invalid value.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Utilities;

namespace PELRELOR.Avalonia.Views;

public sealed class NumberInputConverter : IValueConverter
{
    public static readonly NumberInputConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ConvertOrKeep(targetType, value, culture);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ConvertOrKeep(targetType, value, culture);

    private static object ConvertOrKeep(Type type, object? value, CultureInfo culture)
        => TypeUtilities.TryConvert(type, value, culture, out var converted)
            ? converted!
            : BindingOperations.DoNothing;
}
