/*
 * Stores a temperature as one double in kelvin, converts to and from Celsius and Fahrenheit,
 * orders by the kelvin value and prints in Celsius. TryParse accepts a number followed by a
 * case-sensitive C or K suffix. FromUnitString throws FormatException when TryParse fails.
 */
using System.Globalization;

namespace Telvanex.Shared.Units;

[Serializable]
public readonly struct Temperature : IComparable<Temperature>
{
    private const string CELSIUS_SYMBOL = "C";
    private const string KELVIN_SYMBOL = "K";

    private readonly double kelvin;

    private Temperature(double kelvin)
    {
        this.kelvin = kelvin;
    }

    public static Temperature FromKelvin(double kelvin)
    {
        return new Temperature(kelvin);
    }

    public static Temperature FromFahrenheit(double fahrenheit)
    {
        // The factor is 5/9, so 212 °F gives 180 × 5/9 + 273.15 = 373.15 K.
        return new Temperature((fahrenheit - 32.0) * 0.5555555555555556 + 273.15);
    }

    public static Temperature FromCelsius(double celsius)
    {
        return new Temperature(273.15 + celsius);
    }

    public static Temperature FromUnitString(string unitString)
    {
        var result = TryParse(unitString, out var tp);
        if (result == false)
        {
            throw new FormatException("Invalid pressure format");
        }
        return tp;
    }

    public static bool TryParse(string unitString, out Temperature p)
    {
        p = default(Temperature);
        // Only a trailing uppercase C or K is recognised, and the rest is parsed with the current
        // culture. "25 C" yields 298.15 K, while "25 °C" leaves "25 °" and fails.
        if (unitString.EndsWith(CELSIUS_SYMBOL))
        {
            var parseResult = double.TryParse(unitString.Substring(0, unitString.Length - CELSIUS_SYMBOL.Length), NumberStyles.Float, CultureInfo.CurrentCulture, out double v);
            if (parseResult == false)
            {
                return false;
            }
            p = Temperature.FromCelsius(v);
        }
        else if (unitString.EndsWith(KELVIN_SYMBOL))
        {
            var parseResult = double.TryParse(unitString.Substring(0, unitString.Length - KELVIN_SYMBOL.Length), NumberStyles.Float, CultureInfo.CurrentCulture, out double v);
            if (parseResult == false)
            {
                return false;
            }
            p = Temperature.FromKelvin(v);
        }
        else
        {
            return false;
        }

        return true;
    }


    public double ToKelvin()
    {
        return kelvin;
    }

    public double ToFahrenheit()
    {
        return (kelvin - 273.15) * 1.8 + 32.0;
    }

    public double ToCelsius()
    {
        return kelvin - 273.15;
    }

    public int CompareTo(Temperature other)
    {
        return this.kelvin.CompareTo(other.kelvin);
    }

    public string ToUnitString()
    {
        // Output always uses Celsius with up to three decimals, a format TryParse accepts back.
        // Values with more decimals lose precision on the way.
        return $"{ToCelsius():0.###} C";
    }

    public override string ToString()
    {
        return ToUnitString();
    }


}
