using System.Globalization;

namespace Telvanex.Shared.Units;

/// <summary>
/// Base of custom formatters: string.Format hands every argument to Format, which passes the ones
/// it does not handle on to HandleOtherFormats.
/// </summary>
public abstract class FormatterBase : IFormatProvider, ICustomFormatter
{
    public object? GetFormat(Type? formatType) => formatType == typeof(ICustomFormatter) ? this : null;

    public abstract string Format(string format, object arg, IFormatProvider formatProvider);

    /// <summary>
    /// Formats the argument as it would be without this formatter.
    /// </summary>
    protected string HandleOtherFormats(string format, object arg, IFormatProvider formatProvider)
    {
        if (arg is IFormattable formattable)
        {
            return formattable.ToString(format, CultureInfo.CurrentCulture);
        }
        return arg?.ToString() ?? string.Empty;
    }
}
