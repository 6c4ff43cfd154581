/*
 * Binding converters for the desktop views. One converts dates between the view model and the date
 * picker, and the rest map numbers or flags to shared green and red brushes. Returning UnsetValue
 * leaves the control's own or themed color in place.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace FinancasPessoais.Desktop.Converters;

/// <summary>DateTimeOffset do view model &lt;-&gt; DateTime? do CalendarDatePicker.</summary>
public sealed class DateOffsetConverter : IValueConverter
{
    /// <summary>
    /// Keeps only the local calendar date; any value that is not a DateTimeOffset becomes null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTimeOffset d ? d.LocalDateTime.Date : null;

    /// <summary>
    /// The offset comes from the DateTime's kind, so an unspecified picker date gets the local
    /// offset. A cleared picker returns DoNothing, and the view model keeps its previous date.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime d ? new DateTimeOffset(d.Date) : Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>Valor positivo a verde, negativo a vermelho, zero na cor do tema.</summary>
public sealed class SignToBrushConverter : IValueConverter
{
    /// <summary>
    /// Static brushes reused by the other converters, so all red values share one color.
    /// </summary>
    public static readonly IBrush Positivo = new SolidColorBrush(Color.Parse("#2E7D32"));
    public static readonly IBrush Negativo = new SolidColorBrush(Color.Parse("#C62828"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        decimal v when v > 0 => Positivo,
        decimal v when v < 0 => Negativo,
        _ => Avalonia.AvaloniaProperty.UnsetValue,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Orçamento excedido (true) a vermelho.</summary>
public sealed class ExcessToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? SignToBrushConverter.Negativo : Avalonia.AvaloniaProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Saldo (decimal?) abaixo de zero a vermelho.</summary>
public sealed class NegativeToBrushConverter : IValueConverter
{
    public static readonly NegativeToBrushConverter Instance = new();

    /// <summary>
    /// A boxed null from a decimal? is not a decimal, so a missing balance keeps the default color.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is decimal v && v < 0 ? SignToBrushConverter.Negativo : Avalonia.AvaloniaProperty.UnsetValue;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
