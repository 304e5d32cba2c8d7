/*
 * Time is a duration kept as a double count of milliseconds, built by factories that chain down to
 * milliseconds and read back by dividing. It prints with the largest fitting unit and parses
 * suffixed strings such as "2.5s" or "1m30s". It hands the "N" format to TimeFormatter, which
 * writes and parses clock-style text such as "1:30.5 min" and falls back to Time.TryParse when
 * there is no colon.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Telvanex.Shared.Units;

[Serializable]
public struct Time : IComparable<Time>, IFormattable
{
    #region Implementation

    private readonly double milliseconds;

    private Time(double milliseconds)
    {
        this.milliseconds = milliseconds;
    }

    #endregion

    #region Additional Factories

    /// <summary>
    /// Each factory multiplies into the next smaller unit, e.g. FromDays(1) ends as 86400000 ms.
    /// </summary>
    public static Time FromDays(double days) => FromHours(days * 24.0d);

    public static Time FromHours(double hours) => FromMinutes(hours * 60.0d);

    public static Time FromMinutes(double minutes) => FromSeconds(minutes * 60.0d);

    #endregion

    #region Basic Factories

    public static Time FromSeconds(double seconds) => FromMilliseconds(seconds * 1000.0d);

    public static Time FromMilliseconds(double milliseconds) => new(milliseconds);

    #endregion

    #region Scaling Operators

    public static Time operator *(Time t, double d) => FromMilliseconds(t.milliseconds * d);

    public static Time operator /(Time t, double d) => FromMilliseconds(t.milliseconds / d);

    #endregion

    #region Additional Conversions

    public double ToDays() => milliseconds / 1000.0d / 60.0d / 60.0d / 24.0d;
    public double ToHours() => milliseconds / 1000.0d / 60.0d / 60.0d;
    public double ToMinutes() => milliseconds / 1000.0d / 60.0d;

    #endregion

    #region Basic Conversions

    public double ToSeconds() => milliseconds / 1000.0d;

    public double ToMilliseconds() => milliseconds;

    #endregion

    #region Comparison

    public int CompareTo(Time other) => milliseconds.CompareTo(other.milliseconds);

    #endregion

    #region Convert to String

    public override string ToString() => ToUnitString();

    /// <summary>
    /// Only the "N" format uses TimeFormatter's clock style; any other format, and the provider,
    /// are ignored in favour of ToUnitString.
    /// </summary>
    public string ToString(string format, IFormatProvider? formatProvider)
    {
        if (format == TimeFormatter.NiceFormat)
            return TimeFormatter.ToString(this);
        else
            return ToUnitString();
    }

    /// <summary>
    /// Picks the largest unit the absolute value reaches and shows up to three decimals, e.g. 90000
    /// ms gives "1.5 min" and -0.0025 ms "-2.5 µs".
    /// </summary>
    public string ToUnitString()
    {
        var absMs = Math.Abs(milliseconds);
        if (absMs >= 24 * 60 * 60 * 1000)
        {
            return $"{(milliseconds * 0.001 / 60.0d / 60.0d / 24.0d):0.###} d";
        }

        if (absMs >= 60 * 60 * 1000)
        {
            return $"{(milliseconds * 0.001 / 60.0d / 60.0d):0.###} h";
        }

        if (absMs >= 60 * 1000)
        {
            return $"{(milliseconds * 0.001 / 60.0d):0.###} min";
        }

        if (absMs >= 1000)
        {
            return $"{(milliseconds * 0.001):0.###} s";
        }

        if (absMs >= 1)
        {
            return $"{milliseconds:0.###} ms";
        }

        if (absMs >= 0.001)
        {
            return $"{(milliseconds * 1000.0d):0.###} µs";
        }

        // Zero is caught here so it prints as "0 s" instead of nanoseconds; a value such as 0.0005
        // ms falls through to "500 ns".
        if (absMs == 0)
            return "0 s";

        return $"{(milliseconds * 1000000.0d):0.###} ns";
    }

    #endregion

    #region Arithmetic Operators

    public static Time operator +(Time t1, Time t2) => Time.FromMilliseconds(t1.milliseconds + t2.milliseconds);

    public static Time operator -(Time t1, Time t2) => Time.FromMilliseconds(t1.milliseconds - t2.milliseconds);

    #endregion Arithmetic Operators

    #region UnitStrings

    /// <summary>
    /// Parses a string for a time span, requires a format string of "9.9ms", "9.9us" or "9.9s" or "9.9m"
    /// </summary>
    /// <param name="unitString">String to parse</param>
    /// <exception cref="FormatException"></exception>
    public static Time FromUnitString(string unitString)
    {
        if (TryParse(unitString, out var time))
            return time;
        else
            throw new FormatException("Invalid time format");
    }

    /// <summary>
    /// Suffixes are tested in a fixed order: "ms", "us" and "µs" must come before the bare "s" or
    /// "5ms" would be read as seconds. Text with no known suffix, even a bare number, leaves value
    /// null and fails.
    /// </summary>
    public static bool TryParse(string unitString, out Time t)
    {
        t = default(Time);
        string value = null;
        double scale = 0;
        if (unitString.EndsWith("ms"))
        {
            scale = 1;
            value = unitString[..^2];
        }
        else if (unitString.EndsWith("us") || unitString.EndsWith("µs"))
        {
            scale = 0.001;
            value = unitString[..^2];
        }
        else if (unitString.EndsWith("s"))
        {
            // Besides "2.5s", this branch accepts a minutes-and-seconds form: digits before an 'm'
            // become the minutes, digits after it the seconds, and a second 'm' fails.
            scale = 1000;
            string min = String.Empty;
            string s = String.Empty;
            foreach (var c in unitString)
            {
                if (c == 'm')
                {
                    if (min != string.Empty)
                        return false;
                    min = s;
                    s = string.Empty;
                }
                else if (c == 's')
                {
                    break;
                }
                else
                    s += c;
            }
            if (min.Any())
            {
                // Minutes may be fractional but seconds must be an integer; e.g. "1m30s" gives
                // 1*60+30 = 90, which the scale then turns into 90000 ms.
                if (!double.TryParse(min, out var m) || !int.TryParse(s, out var sec))
                    return false;
                value = (m * 60 + sec).ToString();
            }
            else
            {
                value = s;
            }
        }
        else if (unitString.EndsWith("min"))
        {
            scale = 60 * 1000;
            value = unitString[..^3];
        }
        else if (unitString.EndsWith("h"))
        {
            scale = 60 * 60 * 1000;
            value = unitString[..^1];
        }
        else if (unitString.EndsWith("d"))
        {
            scale = 24 * 60 * 60 * 1000;
            value = unitString[..^1];
        }

        if (string.IsNullOrEmpty(value))
            return false;
        if (!double.TryParse(value, out double d))
            return false;
        t = new Time(d * scale);
        return true;
    }
    #endregion
}

/// <summary>
/// Custom formatter and parser for clock-style durations; NiceFormat is the format string that
/// selects it.
/// </summary>
public class TimeFormatter : FormatterBase
{

    public static string NiceFormat = "N";
    public override string Format(string format, object arg, IFormatProvider formatProvider)
    {
        if (arg.GetType() != typeof(Time))
        {
            return HandleOtherFormats(format, arg, formatProvider);
        }
        if (format != NiceFormat)
        {
            return HandleOtherFormats(format, arg, formatProvider);
        }
        return ToString((Time)arg);
    }

    /// <summary>
    /// Formats the magnitude and prefixes a minus sign for negative durations, so the private
    /// overload never sees a negative value.
    /// </summary>
    public static string ToString(Time duration)
    {
        string durationText = ToString(Math.Abs(duration.ToMilliseconds()));

        if (Math.Sign(duration.ToMilliseconds()) < 0)
        {
            return "-" + durationText;
        }

        return durationText;
    }

    private static string ToString(double absMs)
    {
        double ms = Math.Floor(absMs);

        // Magnitudes too large for the long arithmetic below are shown in days in scientific
        // notation.
        if (ms >= long.MaxValue)
        {
            return $"{(ms / (24.0 * 60 * 60 * 1000)):E2} d";
        }

        double remainder = absMs - ms;
        // Below 1 ms the floor is 0, so the remainder equals the whole value, e.g. 0.25 ms gives
        // "250 µs".
        if (ms < 1)
        {
            if (remainder >= 0.001)
                return $"{(remainder * 1000):0.###} µs";
            else
                return $"{(remainder * 1000 * 1000):0.###} ns";
        }

        if (absMs < 1000)
        {
            return $"{absMs:#.###} ms";
        }

        // From here the value is rounded to whole milliseconds and a composite format is built
        // from the fraction outwards, with i numbering placeholders in the order args are added.
        // E.g. 1234.5 ms rounds to 1235, giving format "{1}{0:.###} s" and "1.235 s".
        long secs = Math.DivRem((long)Math.Round(absMs, MidpointRounding.AwayFromZero), 1000, out long remainingMilliseconds);
        int i = 0;
        var args = new List<object>();
        string format = $"{{{i++}:.###}}";
        args.Add(remainingMilliseconds / 1000.0d);
        long mins = Math.DivRem(secs, 60, out long remSeconds);
        if (mins < 1)
        {
            format = $"{{{i++}}}{format} s";
            args.Add(remSeconds);
            return string.Format(format, args.ToArray());
        }

        // With a minute or more, seconds become a two-digit field, e.g. 90500 ms yields 1 min 30 s
        // 500 ms and "1:30.5 min".
        format = $":{{{i++}:00}}{format}";
        args.Add(remSeconds);
        long hrs = Math.DivRem(mins, 60, out long remMinutes);
        if (hrs < 1)
        {
            format = $"{{{i++}}}{format} min";
            args.Add(remMinutes);
            return string.Format(format, args.ToArray());
        }

        format = $":{{{i++}:00}}{format}";
        args.Add(remMinutes);
        long days = Math.DivRem(hrs, 24, out long remHours);
        if (days < 1)
        {
            format = $"{{{i++}}}{format} h";
            args.Add(remHours);
            return string.Format(format, args.ToArray());
        }
        else
        {
            format = $"{{{i++}:00}}{format}";
            args.Add(remHours);
            // Whole days with no hours, minutes or seconds collapse to e.g. "2d"; the millisecond
            // fraction is not tested here, so it is dropped.
            if (remHours < 1 && remMinutes < 1 && remSeconds < 1)
            {
                return $"{days}d";
            }

            // Otherwise days lead the clock fields, e.g. 93784500 ms gives "1 d 02:03:04.5".
            format = $"{{{i++}}} d {format}";
            args.Add(days);
            return string.Format(format, args.ToArray());
        }
    }

    /// <summary>
    /// Parses up to three colon-separated parts, falling back to Time.TryParse without a colon.
    /// Unlike most TryParse methods it throws on null.
    /// </summary>
    public static bool TryParse(string timeString, out Time time)
    {
        if (timeString == null)
        {
            throw new ArgumentNullException(nameof(timeString));
        }

        timeString = timeString.Trim();
        time = default(Time);

        if (string.IsNullOrWhiteSpace(timeString))
        {
            return false;
        }

        string[] split = timeString.Split(':');

        if (split.Length > 3)
        {
            return false;
        }

        if (split.Length <= 1)
        {
            return Time.TryParse(timeString, out time);
        }

        string lastSplit = split[^1];
        double sec;
        // Characters in the A-z range at the end form the unit suffix; with none, match.Length is
        // 0 and the slice below keeps the whole part.
        Match match = Regex.Match(lastSplit, @"[A-z]+$", RegexOptions.Compiled);
        switch (match.Value)
        {
            case "":
                if (!double.TryParse(lastSplit[..^match.Length], out sec))
                {
                    return false;
                }

                break;
            // "m" or "min" is accepted only on a two-part value such as "1:30 min", and "h" only
            // on three parts; the suffix is cut off before parsing.
            case "m":
            case "min":
                if (split.Length <= 2)
                {
                    goto case "";
                }
                return false;
            case "h":
                if (split.Length > 2)
                {
                    goto case "";
                }
                return false;
            default:
                return false;
        }

        // Seconds must lie in [0, 60); any sign is carried by the leading field.
        if (sec < 0.0 || sec >= 60.0)
        {
            return false;
        }

        if (!long.TryParse(split[^2], out long min))
        {
            return false;
        }

        // Two parts mean minutes:seconds, with the minutes' sign applied to the total, e.g.
        // "-1:30" gives -90 s.
        if (split.Length <= 2)
        {
            if (min != 0L)
            {
                sec = Math.Sign(min) * (sec + (Math.Abs(min) * 60L));
            }
            time = Time.FromSeconds(sec);
            return true;
        }
        if (min < 0L || min >= 60L)
        {
            return false;
        }

        sec += min * 60L;

        // The first part is either hours or days and hours separated by 'd'; more than one 'd'
        // fails.
        string[] daySplit = split[0].Split('d');
        if (daySplit.Length > 2)
        {
            return false;
        }

        if (daySplit.Length <= 1)
        {
            if (!long.TryParse(daySplit[0], out long hrs))
            {
                return false;
            }
            if (hrs != 0)
                sec = Math.Sign(hrs) * (sec + Math.Abs(hrs) * 60 * 60);
            time = Time.FromSeconds(sec);
            return true;
        }
        else
        {
            // Hours after the 'd' must lie in [0, 24), and the days' sign applies to the total,
            // e.g. "1d2:03:04" gives 93784 s.
            if (!long.TryParse(daySplit[1], out long hrs))
            {
                return false;
            }

            if (hrs < 0 || hrs >= 24)
            {
                return false;
            }

            sec += hrs * 60L * 60L;

            if (!long.TryParse(daySplit[0], out long days))
            {
                return false;
            }

            if (days != 0)
                sec = Math.Sign(days) * (sec + Math.Abs(days) * 60 * 60 * 24);
            time = Time.FromSeconds(sec);
            return true;
        }
    }

    /// <summary>
    /// Throws FormatException on text TryParse rejects; null still throws ArgumentNullException.
    /// </summary>
    public static Time Parse(string timeString)
    {
        if (TryParse(timeString, out var t))
            return t;
        throw new FormatException("failed to parse " + timeString);
    }
}
