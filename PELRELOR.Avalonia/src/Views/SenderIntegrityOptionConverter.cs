using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Shows an integrity algorithm by its member name with spaces for underscores, e.g.
/// "CRC16 Modbus", and reads such a name back.
/// </summary>
public sealed class SenderIntegrityOptionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IntegrityOption option ? option.ToString().Replace('_', ' ') : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            IntegrityOption option => option,
            string text when Enum.TryParse<IntegrityOption>(text.Trim().Replace(' ', '_'), true, out var option) => option,
            _ => BindingOperations.DoNothing
        };
}
