/*
 * Holds the user's settings for exporting thermal tuning results of sweep acquisitions and writes
 * the chosen CSV and SVG outputs. WPF binds to the properties through the control from
 * GetUserControl; each setter stores the value, runs a check that records messages in the errors
 * dictionary, and raises PropertyChanged. Export refuses to run while any message is recorded.
 * Otherwise it builds one ThermalTuningHelper from the sweep data and the current settings and
 * hands it to the CSV writers and then the SvgHelper. The CSV writers share Csv, Separator and
 * CsvWithCounter, which decide whether and how lines are written.
 */
using Telvanex.Data;
using Telvanex.DB;
using Telvanex.ProjectViewer;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using Telvanex.Shared.Units;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Telvanex.Export
{
  public class ThermalExportInfo : ExportInfo, INotifyPropertyChanged, INotifyDataErrorInfo
  {
    #region StringDefinitions
    const string CsvSuffix = ".csv";
    const string SampleSuffix = ".sample";
    const string SpectrumSuffix = ".spectrum";
    const string FitSuffix = ".fit";

    #region PropertyNames
    const string NAME_CANTWIDTH = nameof(CantWidth);
    const string NAME_CANTLENGTH = nameof(CantLength);
    const string NAME_ROOMTEMP = nameof(RoomTemp);
    const string NAME_ROOMPRESS = nameof(RoomPress);
    const string NAME_PIXWIDTH = nameof(PixelWidth);
    const string NAME_PIXHEIGHT = nameof(PixelHeight);
    #endregion
    #region ErrorMessages
    const string ERROR_NOVALUE = "Cannot be null";
    const string ERROR_PIXRANGE = "Must be > 20.";
    const string WARNING_CWIDTHRANGE = "Must have value ∈ [1e-6, 2e-4] m";
    const string WARNING_CLENGTHRANGE = "Must have value ∈ [5e-6, 2e-4] m";
    const string WARNING_TEMPRANGE = "Must have value ∈ [273, 343] K";
    const string WARNING_PRESSRANGE = "Must have value ∈ [800, 1500] mbar";
    #endregion
    #endregion
    #region AttributeDefaultValues
    /// <summary>
    /// This is the lowest accepted pixel width or height; 20 itself passes because the check is
    /// strictly less-than.
    /// </summary>
    const uint MINPIXELS = 20;

    /// <summary>
    /// A new instance is created on every Export call that gets past the checks.
    /// </summary>
    SvgHelper svgHelper;

    bool isExportActive;
    public override bool IsExportActive
    {
      get => isExportActive;
      set
      {
        isExportActive = value;
        Notify();
      }
    }

    bool showSvgParams;
    public bool ShowSvgParams
    {
      get => showSvgParams;
      set
      {
        showSvgParams = value;
        Notify();
      }
    }

    ThermalExportOptions thermalOps;
    public ThermalExportOptions ThermalOps
    {
      get => thermalOps;
      set
      {
        thermalOps = value;
        // Csv is recomputed from the options and overrides any value set directly. For example,
        // Samples | FitSvg gives Csv true and ShowSvgParams true, while FitSvg alone gives Csv
        // false and ShowSvgParams true.
        Csv = value.HasFlag(ThermalExportOptions.Samples) ||
              value.HasFlag(ThermalExportOptions.Spectrum) ||
              value.HasFlag(ThermalExportOptions.Fit);
        ShowSvgParams = value.HasFlag(ThermalExportOptions.FitSvg) ||
                        value.HasFlag(ThermalExportOptions.SpectrumSvg);
        Notify();
      }
    }

    string separator = ",";

    bool csv;
    public bool Csv
    {
      get => csv;
      set
      {
        csv = value;
        Notify();
      }
    }

    /// <summary>
    /// When true, each CSV header and data row starts with the phase number.
    /// </summary>
    public bool CsvWithCounter { get; set; }

    public string Separator
    {
      get => separator;
      set
      {
        // Longer input is cut to its first two characters, so ";;;" becomes ";;". Empty input
        // falls back to a comma, so the stored separator is never empty.
        if (value.Length > 2)
        {
          separator = value.Substring(0, 2);
        }
        else if (value == string.Empty)
        {
          separator = ",";
        }
        else
        {
          separator = value;
        }
      }
    }

    /// <summary>
    /// The value is stored as a Length but exposed in micrometers; the default is 36 µm.
    /// </summary>
    Length cantWidth = Length.FromMicrometer(36);
    public double CantWidth
    {
      get => cantWidth.ToMicrometer();
      set
      {
        // The check only records messages: the value is stored even when out of range, and Export
        // then refuses to run.
        IsCantWidthValid(value);
        cantWidth = Length.FromMicrometer(value);
        Notify();
      }
    }

    Length cantLength = Length.FromMicrometer(200);
    public double CantLength
    {
      get => cantLength.ToMicrometer();
      set
      {
        IsCantLengthValid(value);
        cantLength = Length.FromMicrometer(value);
        Notify();
      }
    }

    Temperature roomTemp = Temperature.FromKelvin(295);
    public double RoomTemp
    {
      get => roomTemp.ToKelvin();
      set
      {
        IsRoomTemperatureValid(value);
        roomTemp = Temperature.FromKelvin(value);
        Notify();
      }
    }

    /// <summary>
    /// The value is exposed in millibar, but the helper receives it in pascal, so the default of
    /// 1015 mbar arrives as 101500 Pa.
    /// </summary>
    Pressure roomPress = Pressure.FromMillibar(1015);
    public double RoomPress
    {
      get => roomPress.ToMillibar();
      set
      {
        IsRoomPressureValid(value);
        roomPress = Pressure.FromMillibar(value);
        Notify();
      }
    }

    TuningEnvironment cantMedium = TuningEnvironment.Air;
    public TuningEnvironment CantMedium
    {
      get => cantMedium;
      set
      {
        cantMedium = value;
        Notify();
      }
    }

    uint pixelWidth = 1024;
    public uint PixelWidth
    {
      get => pixelWidth;
      set
      {
        // The property name is passed so that width and height keep separate error entries.
        IsPixDimValid(value, NAME_PIXWIDTH);
        pixelWidth = value;
        Notify();
      }
    }

    uint pixelHeight = 768;
    public uint PixelHeight
    {
      get => pixelHeight;
      set
      {
        IsPixDimValid(value, NAME_PIXHEIGHT);
        pixelHeight = value;
        Notify();
      }
    }
    #endregion
    #region ErrorHandling
    /// <summary>
    /// Maps a property name to its messages. A key exists only while its list is non-empty, and
    /// HasErrors counts those keys.
    /// </summary>
    readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
    #endregion
    #region Events
    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    #endregion

    #region Constructor/Getter
    public ThermalExportInfo() : base("Thermal tuning")
    {
      AutoExport = true;
      Separator = ",";
    }

    /// <summary>
    /// Each call creates a new control bound to this same instance, so every view edits one
    /// settings object.
    /// </summary>
    public override object GetUserControl()
    {
      return new ThermalExportConfig()
      {
        DataContext = this
      };
    }
    #endregion

    #region Exports
    public override void Export(IResult r, IExportStreamCreator f)
    {
      // Warnings count as well as hard errors, so an out-of-range width, length, temperature,
      // pressure or pixel size makes the export throw.
      if (HasErrors)
      {
        throw new ArgumentException("At least one of the input field of the thermal tuning tab has invalid content.");
      }

      if (!SupportsType(r))
      {
        throw new ArgumentException("Result is not of valid type");
      }

      // An inactive export returns only after both checks, so invalid settings or an unsupported
      // result still throw.
      if (!IsExportActive)
      {
        return;
      }

      // Load sweepdata from Singleresult to hand to the tuning helper
      Shared.Data.AcqCol sweepdata = ((DBResultWrapper)r).LoadAsAcqCol();

      using ThermalTuningHelper thermalHelper = new ThermalTuningHelper(sweepdata, cantWidth, cantLength, roomTemp, roomPress, cantMedium);

      // Every output below uses the same helper, which the using declaration disposes when this
      // method ends.
      if (ThermalOps.HasFlag(ThermalExportOptions.Samples))
      {
        ExportSamples(f, thermalHelper);
      }

      if (ThermalOps.HasFlag(ThermalExportOptions.Spectrum))
      {
        ExportSpectrum(f, thermalHelper);
      }

      if (ThermalOps.HasFlag(ThermalExportOptions.Fit))
      {
        ExportFit(f, thermalHelper);
      }

      svgHelper = new SvgHelper();

      if (ThermalOps.HasFlag(ThermalExportOptions.SpectrumSvg))
      {
        svgHelper.DrawSpectrum(f, thermalHelper, PixelWidth, PixelHeight);
      }

      if (ThermalOps.HasFlag(ThermalExportOptions.FitSvg))
      {
        svgHelper.DrawFit(f, thermalHelper, PixelWidth, PixelHeight);
      }
    }

    private void ExportSamples(IExportStreamCreator f, ThermalTuningHelper thermalHelper)
    {
      // The method writes one file per raw phase. The prefix increment makes the counter 1-based,
      // so the files are named .sample1.csv, .sample2.csv and so on.
      List<CurveAnalysisAPI.SharpPhase> samples = thermalHelper.GetSamples().sharpPhaseList.SharpThermalRaw;
      int counter = 0;
      foreach (CurveAnalysisAPI.SharpPhase phase in samples)
      {
        using StreamWriterWrapper sw = new StreamWriterWrapper(f, $"{SampleSuffix}{++counter}{CsvSuffix}");

        ValuePrinter(sw.Writer, new CurveAnalysisAPI.SharpMetaData(), phase.sampRateT);
        PhasePrinter(sw.Writer, new List<CurveAnalysisAPI.SharpPhase>() { phase });
      }
    }

    private void ExportSpectrum(IExportStreamCreator f, ThermalTuningHelper thermalHelper)
    {
      List<CurveAnalysisAPI.SharpPhase> powerspectra = thermalHelper.GetSpectrum().sharpPhaseList.SharpThermalSpectrum;

      foreach (CurveAnalysisAPI.SharpPhase phase in powerspectra)
      {
        using StreamWriterWrapper sw = new StreamWriterWrapper(f, SpectrumSuffix + CsvSuffix);

        ValuePrinter(sw.Writer, new CurveAnalysisAPI.SharpMetaData(), phase.sampRateT);
        PhasePrinter(sw.Writer, powerspectra);
      }
    }

    private void ExportFit(IExportStreamCreator f, ThermalTuningHelper thermalHelper)
    {
      CurveAnalysisAPI.SharpPackage fitdata = thermalHelper.GetFit();
      CurveAnalysisAPI.SharpMetaData meta = fitdata.sharpMetaData;
      // Single requires exactly one phase refined as a Lorentz fit and throws for none or several.
      CurveAnalysisAPI.SharpPhase fitsingle = fitdata.sharpPhaseList.SharpThermalFit.Single(x => x.refinement == TagDefinitions.Refinement_LorentzFit);

      using StreamWriterWrapper sw = new StreamWriterWrapper(f, FitSuffix + CsvSuffix);
      // Without a spring constant, the fit file holds only the two explanatory lines and no data
      // rows.
      if (meta.sharpSpringConstant.HasValue)
      {
        ValuePrinter(sw.Writer, meta, fitsingle.sampRateT);
        PhasePrinter(sw.Writer, [fitsingle]);
      }
      else
      {
        SpringConstNotFoundPrinter(sw.Writer);
      }
    }

    /// <summary>
    /// Only database results with an AcqCol type hint and a Sweep intention are accepted. Any other
    /// IResult yields false, which makes Export throw.
    /// </summary>
    public override bool SupportsType(IResult r)
    {
      if (r is not DBResultWrapper result)
        return false;

      if (result.TypeHint != DBTypesExtension.ProtoResultType.AcqCol)
        return false;

      // Check whether the result fits our needs (only sweep results)
      return ((ProtoResult)result.InnerResult.GetResultData()).AcqCol
                                                              .intention == DB.AcqCol.Intentions.Sweep;
    }
    #endregion

    #region HelperFunctions
    /// <summary>
    /// Each phase gets a blank line, a header and one row per index pairing tValues[i] with
    /// yValues[i]. For example, with CsvWithCounter and separator ";", the second phase prints
    /// "Phase #;t;y" and then rows such as "2;0.001;3.5". The loop runs over tValues, so yValues
    /// must be at least as long.
    /// </summary>
    public void PhasePrinter(StreamWriter sw, List<CurveAnalysisAPI.SharpPhase> phases)
    {
      if (phases == null)
      {
        return;
      }

      if (Csv)
      {
        int counter = 0;
        foreach (CurveAnalysisAPI.SharpPhase phase in phases)
        {
          counter++;
          sw.WriteLine(); // Add empty line between phases
          sw.WriteLine(CsvWithCounter ? $"Phase #{Separator}t{Separator}y" : $"t{Separator}y");
          string toPrepend = CsvWithCounter ? counter.ToString() + Separator : string.Empty;
          for (int i = 0; i < phase.tValues.Count; i++)
          {
            sw.WriteLine(toPrepend + phase.tValues[i].ToString() + Separator + phase.yValues[i].ToString());
          }
        }
      }
    }

    /// <summary>
    /// Writes a CSV header block with one "#name [unit]" line per value and then a Medium line;
    /// media other than Air and Water get no Medium line.
    /// </summary>
    public void ValuePrinter(StreamWriter sw, CurveAnalysisAPI.SharpMetaData meta, double samplingfreq_t)
    {
      if (Csv)
      {
        WriteValue(sw, "Sampling frequency", samplingfreq_t, "Hz");
        WriteValue(sw, "Resonance frequency", meta.sharpResonantFreq, "Hz");
        WriteValue(sw, "Quality factor", meta.sharpQualityFactor, "1");
        WriteValue(sw, "Spring constant ", meta.sharpSpringConstant, "N/m");
        // The settings are written in the same units the bound properties expose.
        WriteValue(sw, "Cantilever width", cantWidth.ToMicrometer(), "um");
        WriteValue(sw, "Cantilever length", cantLength.ToMicrometer(), "um");
        WriteValue(sw, "Temperature", roomTemp.ToKelvin(), "K");
        WriteValue(sw, "Pressure", roomPress.ToMillibar(), "mBar");

        switch (cantMedium)
        {
          case TuningEnvironment.Air:
            WriteValue(sw, "Medium", "Air");
            break;
          case TuningEnvironment.Water:
            WriteValue(sw, "Medium", "Water");
            break;
        }
      }
    }

    public void SpringConstNotFoundPrinter(StreamWriter sw)
    {
      if (Csv)
      {
        sw.WriteLine("The spring constant could not be computed.");
        sw.WriteLine("There was no clear candidate for a thermally induced resonance peak.");
      }
    }

    //For Double
    public void WriteValue(StreamWriter sw, string valueName, double? nullableValue, string unit)
    {
      // A null value still writes the name, unit and separator, for example "#Spring constant
      // [N/m]," with nothing after it.
      sw.Write("#" + valueName + " [" + unit + "]" + Separator);
      if (nullableValue != null)
      {
        sw.Write(nullableValue.ToString());
      }

      sw.WriteLine();
    }

    //For strings
    public void WriteValue(StreamWriter sw, string valueName, string mediumName)
    {
      sw.Write("#" + valueName + Separator);
      sw.Write(mediumName);

      sw.WriteLine();
    }
    #endregion

    #region PropertyValidation
    /// <summary>
    /// Both checks run on every call so that messages appear and clear as the value changes. Null
    /// adds a hard error, and a value outside 1–200 µm adds a warning, matching the message's 1e-6
    /// to 2e-4 m. For example, 250 adds the warning and a later 100 removes it.
    /// </summary>
    private void IsCantWidthValid(double? cantwidth)
    {
      if (cantwidth == null)
      {
        AddError(NAME_CANTWIDTH, ERROR_NOVALUE, false);
      }
      else
      {
        RemoveError(NAME_CANTWIDTH, ERROR_NOVALUE);
      }

      if (cantwidth != null && (cantwidth.Value < 1 || cantwidth.Value > 200))
      {
        AddError(NAME_CANTWIDTH, WARNING_CWIDTHRANGE, true);
      }
      else
      {
        RemoveError(NAME_CANTWIDTH, WARNING_CWIDTHRANGE);
      }
    }

    /// <summary>
    /// This follows the same pattern as the width check, with a range of 5–200 µm.
    /// </summary>
    private void IsCantLengthValid(double? cantlength)
    {

      if (cantlength == null)
      {
        AddError(NAME_CANTLENGTH, ERROR_NOVALUE, false);
      }
      else
      {
        RemoveError(NAME_CANTLENGTH, ERROR_NOVALUE);
      }

      if (cantlength != null && (cantlength.Value < 5 || cantlength.Value > 200))
      {
        AddError(NAME_CANTLENGTH, WARNING_CLENGTHRANGE, true);
      }
      else
      {
        RemoveError(NAME_CANTLENGTH, WARNING_CLENGTHRANGE);
      }
    }

    /// <summary>
    /// This follows the same pattern, with a range of 800–1500 mbar.
    /// </summary>
    private void IsRoomPressureValid(double? roompress)
    {
      if (roompress == null)
      {
        AddError(NAME_ROOMPRESS, ERROR_NOVALUE, false);
      }
      else
      {
        RemoveError(NAME_ROOMPRESS, ERROR_NOVALUE);
      }

      if (roompress != null && (roompress.Value < 800 || roompress.Value > 1500))
      {
        AddError(NAME_ROOMPRESS, WARNING_PRESSRANGE, true);
      }
      else
      {
        RemoveError(NAME_ROOMPRESS, WARNING_PRESSRANGE);
      }
    }

    /// <summary>
    /// This follows the same pattern with a range of 273–343 K, so 295 passes and 260 adds the
    /// warning.
    /// </summary>
    private void IsRoomTemperatureValid(double? roomtemp)
    {
      if (roomtemp == null)
      {
        AddError(NAME_ROOMTEMP, ERROR_NOVALUE, false);
      }
      else
      {
        RemoveError(NAME_ROOMTEMP, ERROR_NOVALUE);
      }

      if (roomtemp != null && (roomtemp.Value < 273 || roomtemp.Value > 343))
      {
        AddError(NAME_ROOMTEMP, WARNING_TEMPRANGE, true);
      }
      else
      {
        RemoveError(NAME_ROOMTEMP, WARNING_TEMPRANGE);
      }
    }

    private void IsPixDimValid(uint pixdim, string dimName)
    {
      if (pixdim < MINPIXELS)
      {
        AddError(dimName, ERROR_PIXRANGE, true);
      }
      else
      {
        RemoveError(dimName, ERROR_PIXRANGE);
      }
    }
    #endregion

    #region INotifyDataErrorInfo
    /// <summary>
    /// Duplicate messages are ignored and raise no event. Hard errors are inserted at the front and
    /// warnings appended, so GetErrors lists hard errors first.
    /// </summary>
    public void AddError(string propertyName, string error, bool isWarning)
    {
      if (!errors.ContainsKey(propertyName))
      {
        errors[propertyName] = new List<string>();
      }

      if (!errors[propertyName].Contains(error))
      {
        if (isWarning)
        {
          errors[propertyName].Add(error);
        }
        else
        {
          errors[propertyName].Insert(0, error);
        }
        RaiseErrorsChanged(propertyName);
      }
    }

    /// <summary>
    /// ErrorsChanged is raised only when a message was actually removed. Dropping the emptied key
    /// keeps HasErrors equal to the number of properties with messages.
    /// </summary>
    public void RemoveError(string propertyName, string error)
    {
      if (errors.ContainsKey(propertyName) && errors[propertyName].Contains(error))
      {
        errors[propertyName].Remove(error);
        if (errors[propertyName].Count == 0)
        {
          errors.Remove(propertyName);
        }
        RaiseErrorsChanged(propertyName);
      }
    }

    public IEnumerable GetErrors(string propertyName)
    {
      // A null or empty name asks for object-level errors, and this code answers with null, so
      // none are ever reported.
      if (string.IsNullOrEmpty(propertyName) || !errors.ContainsKey(propertyName))
      {
        return null; // Return null instead of an empty list
      }

      return errors[propertyName];
    }

    public bool HasErrors => errors.Count > 0;

    public void RaiseErrorsChanged(string propertyName)
    {
      ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
    }
    #endregion
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises PropertyChanged
    /// for itself.
    /// </summary>
    private void Notify([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
