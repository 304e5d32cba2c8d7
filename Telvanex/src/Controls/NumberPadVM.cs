/*
 * View model for the number pad that edits one QuantifiedValue. The constructor does three things.
 * It picks a pair of conversion functions by the value's runtime type, so a slider can work on a
 * plain double scale. It splits the value's formatted text into number text and unit text. It
 * starts in slider mode for percentages and in number mode otherwise. Digit input and slider moves
 * change Value and UnitString. ApplyValue writes the two strings back into the QuantifiedValue,
 * reads that value's error indexer, and then either closes the pad or exposes the message through
 * Error.
 */
using Telvanex.Devices;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using log4net;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Telvanex.Controls
{
    public class NumberPadVM : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Set when number mode is entered, so the next digit replaces Value instead of appending;
        /// for example, "12.5" becomes "3" when 3 is pressed. It is cleared by that first digit or
        /// by ClearValue.
        /// </summary>
        private bool firstEdit = false;
        /// <summary>
        /// Current-culture texts for NaN and the infinities. They are matched as prefixes because
        /// their characters need not pass IsNumber.
        /// </summary>
        private static readonly string[] ValueSpecialCases = new[] { double.NaN.ToString(), double.NegativeInfinity.ToString(), double.PositiveInfinity.ToString() };
        /// <summary>
        /// Read from the thread culture once, when the type is first initialized; later culture
        /// changes on the thread are not picked up.
        /// </summary>
        private static readonly string DecimalSeperator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        private readonly ILog logger;
        private readonly QuantifiedValue quantifiedValue;

        #region sliderInfo
        /// <summary>
        /// Convert between the edited value type and the slider's double scale. Both are assigned
        /// during construction by InitFuncsAndSliders, and the setters below call doubleToQv.
        /// </summary>
        private Func<object, double>? qvToDouble;
        private Func<double, object>? doubleToQv;

        private double underlyingValue;
        private string? error;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Setting this converts the double back to the value type and formats it. The text is then
        /// split again, so a slider move overwrites the typed number and unit.
        /// </summary>
        public double UnderlyingValue
        {
            get => this.underlyingValue;
            set
            {
                this.underlyingValue = value;
                this.NotifyPropertyChanged();

                var splitValue = this.SplitQuantifiedValue(this.doubleToQv!(value).ToString()!);
                this.Value = splitValue.Item1;
                this.UnitString = splitValue.Item2;
            }
        }

        public bool ShowUnitField { get; }
        public string? Error
        {
            get => error;
            private set
            {
                error = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the same Error for every column name.
        /// </summary>
        public string? this[string columnName] => this.Error;

        #endregion sliderInfo

        private bool isSliderChecked;
        private bool isNumberChecked;


        public bool IsSliderChecked
        {
            get => isSliderChecked;
            set
            {
                this.isSliderChecked = value;
                NotifyPropertyChanged();
                // Assigning the property to itself re-runs its setter, which rebuilds Value and
                // UnitString from the slider position. Switching to slider mode therefore replaces
                // unapplied typed text.
                this.UnderlyingValue = this.UnderlyingValue;
            }
        }
        public bool IsNumberChecked
        {
            get => this.isNumberChecked;
            set
            {
                if (value)
                {
                    // Only entering number mode arms firstEdit; leaving number mode does not clear
                    // it.
                    firstEdit = true;
                }
                this.isNumberChecked = value;
                NotifyPropertyChanged();
            }
        }

        public string Title { get; }
        public string? UnitString
        {
            get => this.unitString;
            set
            {
                this.unitString = value;
                NotifyPropertyChanged();
            }
        }
        public string? Value
        {
            get => this.value;
            set
            {
                this.value = value;
                NotifyPropertyChanged();
            }
        }

        public ICommand ApplyValueCommand { get; }
        public ICommand ClearValueCommand { get; }
        public ICommand CloseNumberPadCommand { get; }

        public bool HasRange { get; private set; }
        public double RangeMin { get; private set; }
        public double RangeMax { get; private set; }
        public string? RangeMinString { get; private set; }
        public string? RangeMaxString { get; private set; }

        public bool IsSnapToTickEnabled { get; private set; }
        public double TickFrequency { get; private set; }

        public NumberPadVM(QuantifiedValue v, ICommand closeCommand)
        {
            this.logger = LogFactory.GetLogger(typeof(NumberPadVM));

            this.quantifiedValue = v;
            // Runs first because setting the slider values can already write Value and UnitString;
            // the split on the next line then overwrites them with the value's own formatted text.
            this.InitFuncsAndSliders(v);
            this.Title = v.Title!;
            (this.Value, this.UnitString) = this.SplitQuantifiedValue(v.ToString()!);
            // The unit field is shown only when text follows the number. Example: with "." as the
            // decimal separator, "12.5mm" splits into "12.5" and "mm", so the field is shown.
            this.ShowUnitField = !string.IsNullOrEmpty(this.UnitString);

            this.ClearValueCommand = new DelegateCommand((_) => this.ClearValue());
            this.ApplyValueCommand = new DelegateCommand((_) => this.ApplyValue());
            this.CloseNumberPadCommand = closeCommand;

            // The slider setter reformats through doubleToQv, which InitFuncsAndSliders has
            // already set above.
            if (v is QuantifiedValuePercentage)
            {
                this.IsSliderChecked = true;
            }
            else
            {
                this.IsNumberChecked = true;
            }
        }

        internal void ApplyValue()
        {
            // Number and unit are joined without a separator, for example "12.5" and "mm" give
            // "12.5mm". Parsing is left to the QuantifiedValue, and its "Value" indexer is read
            // afterwards for a validation message.
            this.quantifiedValue.Value = this.Value + this.UnitString;
            string? errorMessage = this.quantifiedValue["Value"];
            if (errorMessage == null)
            {
                this.CloseNumberPadCommand.Execute(null);
                this.Error = null;
            }
            else
            {
                // On failure the pad stays open, keeps the entered text and shows the message
                // through Error.
                this.logger.Warn($"Could not apply value entered in textbox ({this.Value}): {errorMessage}");
                this.Error = errorMessage;
            }
            // Raised unconditionally, so bound views read both properties again even if neither
            // changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Error)));
        }

        private void ClearValue()
        {
            // Also disarms firstEdit, so the digits that follow append to the empty text.
            this.firstEdit = false;
            this.Value = string.Empty;
        }

        internal void AppendNumber(object numberString)
        {
            if (this.firstEdit)
            {
                this.Value = numberString.ToString();
                this.firstEdit = false;
            }
            else
            {
                // If Value is null, the += starts from an empty string.
                this.Value += numberString.ToString();
            }
        }

        /// <summary>
        /// Splits formatted text into its leading numeric run and the remainder. Example with "."
        /// as separator: "-1.5e3V" gives "-1.5e3" and "V". Special values keep the rest after the
        /// prefix, so "NaN mV" gives "NaN" and " mV", including the space.
        /// </summary>
        private Tuple<string, string> SplitQuantifiedValue(string formattedValue)
        {
            string fullValue = formattedValue;

            string num = "";
            string unit = "";
            // The first prefix in array order wins.
            string? specialCase = ValueSpecialCases.FirstOrDefault(s => fullValue.StartsWith(s));
            if (specialCase == null)
            {
                //normal formatted value
                num = new string(fullValue.TakeWhile(this.IsNumber).ToArray());
                unit = new string(fullValue.SkipWhile(this.IsNumber).ToArray());
            }
            else
            {
                //formatted NaN, Inf, ...
                num = specialCase;
                unit = fullValue[(specialCase.Length)..];
            }

            return new Tuple<string, string>(num, unit);
        }

        /// <summary>
        /// Accepts digits (char.IsNumber also accepts other Unicode numerals), the culture's
        /// decimal separator, signs, and exponent markers.
        /// </summary>
        private bool IsNumber(char c)
        {
            return char.IsNumber(c) || NumberPadVM.DecimalSeperator.Equals(c.ToString()) || c == '-' || c == '+' || c == 'e' || c == 'E';
        }

        /// <summary>
        /// Known unit types get dedicated conversions from InitFuncSliders. Any other type has its
        /// base classes searched for a closed QuantifiedValueT&lt;&gt;, whose primitive argument is
        /// chosen by TypeCode. An ArgumentOutOfRangeException is thrown when no such base exists or
        /// the type code is not listed.
        /// </summary>
        private void InitFuncsAndSliders(QuantifiedValue v)
        {
            Type qv = v.GetType();

            Type? subclassOfQVT = null;

            switch (v)
            {
                case QuantifiedValueT<Potential> potential:
                    this.InitFuncSliders(potential);
                    return;
                case QuantifiedValueT<Pressure> pressure:
                    this.InitFuncSliders(pressure);
                    return;

                case QuantifiedValueT<Length> length:
                    this.InitFuncSliders(length);
                    return;
                case QuantifiedValueT<Frequency> frequency:
                    this.InitFuncSliders(frequency);
                    return;
                case QuantifiedValueT<Percentage> percentage:
                    this.InitFuncSliders(percentage);
                    return;
                case QuantifiedValueT<Time> time:
                    this.InitFuncSliders(time);
                    return;
                case QuantifiedValueT<Velocity> velocity:
                    this.InitFuncSliders(velocity);
                    return;
                case QuantifiedValueDeflection deflection:
                    this.InitFuncSliders(deflection);
                    return;
                case QuantifiedValueOptType nullable:
                    this.InitFuncSliders(nullable);
                    return;
                case QuantifiedValueAngle angle:
                    this.InitFuncSliders(angle);
                    return;
                case QuantifiedValueTemperature temp:
                    this.InitFuncSliders(temp);
                    return;
                case QuantifiedValueCurrent current:
                    this.InitFuncSliders(current);
                    return;
                default:
                    // QuantifiedValue types are null if the underlying QV is not a basic type
                    // so we can directly use BasicType objects
                    while (qv.BaseType != typeof(object))
                    {
                        // Walks up the hierarchy and stops at the first generic base built from
                        // QuantifiedValueT<>. Example: for a class deriving from
                        // QuantifiedValueT<int>, this gives QuantifiedValueT<int> and then
                        // TypeCode.Int32.
                        qv = qv.BaseType!;
                        if (qv.IsGenericType)
                        {
                            if (qv.GetGenericTypeDefinition() == typeof(QuantifiedValueT<>))
                            {
                                subclassOfQVT = qv;
                                break;
                            }
                        }
                    }

                    if (subclassOfQVT == null)
                    {
                        throw new ArgumentOutOfRangeException($"Cannot handle type {v.GetType()}");
                    }


                    switch (Type.GetTypeCode(subclassOfQVT.GetGenericArguments().Single()))
                    {
                        case TypeCode.Byte:
                            this.InitFuncsSliders((QuantifiedValueT<byte>)v);
                            return;
                        case TypeCode.Char:
                            this.InitFuncsSliders((QuantifiedValueT<char>)v);
                            return;
                        case TypeCode.Decimal:
                            this.InitFuncsSliders((QuantifiedValueT<decimal>)v);
                            return;
                        case TypeCode.Double:
                            this.InitFuncsSliders((QuantifiedValueT<double>)v);
                            return;
                        case TypeCode.Int16:
                            this.InitFuncsSliders((QuantifiedValueT<short>)v);
                            return;
                        case TypeCode.Int32:
                            this.InitFuncsSliders((QuantifiedValueT<int>)v);
                            return;
                        case TypeCode.Int64:
                            this.InitFuncsSliders((QuantifiedValueT<long>)v);
                            return;
                        case TypeCode.SByte:
                            this.InitFuncsSliders((QuantifiedValueT<sbyte>)v);
                            return;
                        case TypeCode.Single:
                            this.InitFuncsSliders((QuantifiedValueT<float>)v);
                            return;
                        case TypeCode.UInt16:
                            this.InitFuncsSliders((QuantifiedValueT<ushort>)v);
                            return;
                        case TypeCode.UInt32:
                            this.InitFuncsSliders((QuantifiedValueT<uint>)v);
                            return;
                        case TypeCode.UInt64:
                            this.InitFuncsSliders((QuantifiedValueT<ulong>)v);
                            return;
                        default:
                            throw new ArgumentOutOfRangeException($"Cannot handle type of {v.GetType()}");
                    }
            }
        }

        private void InitFuncsSliders<T>(QuantifiedValueT<T> v) where T : struct, IComparable<T>, IConvertible
        {
            var converter = new System.ComponentModel.DoubleConverter();
            // Parses the value's current-culture text, for example 42 becomes "42" and then 42.0.
            this.qvToDouble = (x) => double.Parse(x.ToString()!);
            // The slider double is converted back to T, which may also be the non-primitive decimal.
            this.doubleToQv = (x) => typeof(T).IsPrimitive ? converter.ConvertTo(x, typeof(T))! : Convert.ChangeType(x, typeof(T));
            this.InitSliderValues<T>(v);
        }

        /// <summary>
        /// Each supported unit type is mapped to a fixed slider scale: volts, millibar,
        /// micrometres, hertz, percent, milliseconds, micrometres per second, volts for Deflection,
        /// degrees, kelvin and milliamps. Any other T throws ArgumentException.
        /// </summary>
        private void InitFuncSliders<T>(QuantifiedValueT<T> v) where T : struct, IComparable<T>
        {
            Type tType = typeof(T);


            if (tType == typeof(Potential))
            {
                this.qvToDouble = (x) => ((Potential)x).ToVolt();
                this.doubleToQv = (x) => Potential.FromVolt(x);
            }
            else if (tType == typeof(Pressure))
            {
                this.qvToDouble = (x) => ((Pressure)x).ToMillibar();
                this.doubleToQv = (x) => Pressure.FromMillibar(x);
            }
            else if (tType == typeof(Length))
            {
                this.qvToDouble = (x) => ((Length)x).ToMicrometer();
                this.doubleToQv = (x) => Length.FromMicrometer(x);
            }
            else if (tType == typeof(Frequency))
            {
                this.qvToDouble = (x) => ((Frequency)x).ToHertz();
                this.doubleToQv = (x) => Frequency.FromHertz(x);
            }
            else if (tType == typeof(Percentage))
            {
                this.qvToDouble = (x) => ((Percentage)x).Percent;
                this.doubleToQv = (x) => Percentage.FromPercent(x);
            }
            else if (tType == typeof(Time))
            {
                this.qvToDouble = (x) => ((Time)x).ToMilliseconds();
                this.doubleToQv = (x) => Time.FromMilliseconds(x);
            }
            else if (tType == typeof(Velocity))
            {
                // The velocity goes to the slider as its distance per second in micrometres, and
                // comes back from a micrometre length through FromDistance.
                this.qvToDouble = (x) => ((Velocity)x).ToDistancePerSecond().ToMicrometer();
                this.doubleToQv = (x) => Velocity.FromDistance(Length.FromMicrometer(x));
            }
            else if (tType == typeof(Deflection))
            {
                this.qvToDouble = (x) => ((Deflection)x).ToVolts();
                this.doubleToQv = (x) => new Deflection(x, false);
            }
            else if (tType == typeof(Angle))
            {
                this.qvToDouble = (x) => ((Angle)x).ToDegrees();
                this.doubleToQv = (x) => Angle.FromDegrees(x);
            }
            else if (tType == typeof(Temperature))
            {
                this.qvToDouble = (x) => ((Temperature)x).ToKelvin();
                this.doubleToQv = (x) => Temperature.FromKelvin(x);
            }
            else if (tType == typeof(Current))
            {
                this.qvToDouble = (x) => ((Current)x).ToMilliAmp();
                this.doubleToQv = (x) => Current.FromMilliAmp(x);
            }
            else if (tType == typeof(NullableDouble))
            {
                this.qvToDouble = (x) => double.Parse(x.ToString()!);
                this.doubleToQv = (x) => new NullableDouble(x);
            }
            else
            {
                throw new ArgumentException($"Unknown type {typeof(T)}");
            }

            // Returning here leaves HasRange false and the range and tick values at their
            // defaults.
            if (tType == typeof(NullableDouble))
            {
                return; //No Range for NullableDouble
            }

            this.InitSliderValues(v);
        }

        /// <summary>
        /// Without a range nothing is set, so the range properties stay false, 0 or null, and
        /// UnderlyingValue stays 0.
        /// </summary>
        private void InitSliderValues<T>(QuantifiedValueT<T> v) where T : struct, IComparable<T>
        {
            if (v.HasRange)
            {
                // The range ends are converted to slider doubles, while the two strings keep their
                // formatted text with units.
                this.RangeMax = this.qvToDouble!(v.Range.Max);
                this.RangeMin = this.qvToDouble(v.Range.Min);
                this.RangeMinString = v.Range.Min.ToString();
                this.RangeMaxString = v.Range.Max.ToString();
                // This also fills Value and UnitString through the setter, which the constructor
                // later overwrites.
                this.UnderlyingValue = this.qvToDouble(v.QuantifiedValue!);
                // The tick spacing is the power of ten nearest one hundredth of the span, rounded
                // on the log scale. Example: from 0 to 1000 gives 10, log 1, so a tick of 10. From
                // 0 to 250 gives 2.5, log about 0.4, rounded to 0, so a tick of 1. A zero span
                // gives log10(0) as negative infinity and a TickFrequency of 0.
                var tickF = (this.RangeMax - this.RangeMin) / 100;
                tickF = Math.Log10(tickF);
                tickF = Math.Round(tickF);
                this.TickFrequency = Math.Pow(10, tickF);
                this.IsSnapToTickEnabled = true;
                this.HasRange = true;
            }
        }
        private string? unitString;
        private string? value;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this without an
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
