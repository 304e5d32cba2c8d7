/*
 * Holds the user's choices for exporting a spectroscopy curve and carries out the export. SpecOps
 * is the main flag set, and its setter derives Csv and ShowSvgParams, which the control built by
 * GetUserControl follows through PropertyChanged. Export checks the result type and returns early
 * while inactive. It then loads the acquisition collection once into a helper, writes one CSV per
 * selected table through Print and draws one SVG per selected plot through SvgHelper, all through
 * the given stream creator.
 */
using CurveAnalysisAPI;
using Telvanex.Data;
using Telvanex.DB;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Telvanex.Export
{
    /// <summary>
    /// Export settings for spectroscopy (force) curves: CSV tables of the time data, the raw and the
    /// position-corrected curve and the adhesion, and SVG plots of time, raw and corrected curve.
    /// </summary>
    public class SpecExportInfo : ExportInfo, INotifyPropertyChanged
    {
        const string CsvSuffix = ".csv";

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

        SpecExportOptions specOps;
        public SpecExportOptions SpecOps
        {
            get => specOps;
            set
            {
                specOps = value;
                // Csv becomes true when any of the four table flags is set. For example, Raw |
                // RawSvg gives Csv true and ShowSvgParams true, while RawSvg alone gives Csv false
                // and ShowSvgParams true.
                Csv = (value & (SpecExportOptions.Time | SpecExportOptions.Raw | SpecExportOptions.Real | SpecExportOptions.Adhesion)) != 0;
                ShowSvgParams = (value & (SpecExportOptions.TimeSvg | SpecExportOptions.RawSvg | SpecExportOptions.RealSvg)) != 0;
                Notify();
            }
        }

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

        public bool CsvWithCounter { get; set; }

        string separator = ",";
        /// <summary>
        /// At most two characters; empty falls back to a comma.
        /// </summary>
        public string Separator
        {
            get => separator;
            // Null is treated like an empty string.
            set => separator = string.IsNullOrEmpty(value) ? "," : value.Length > 2 ? value.Substring(0, 2) : value;
        }

        public uint PixelWidth { get; set; } = 1024;

        public uint PixelHeight { get; set; } = 768;

        /// <summary>
        /// Reference sensitivity in nm/V; without it the sensitivity fitted to the curve is used.
        /// </summary>
        public double? RefSensitivity { get; set; }

        /// <summary>
        /// Reference spring constant in N/m; the adhesion table needs it.
        /// </summary>
        public double? RefSpringConstant { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public SpecExportInfo() : base("Spectroscopy")
        {
        }

        public override object GetUserControl()
        {
            return new SpecExportConfig()
            {
                DataContext = this
            };
        }

        /// <summary>
        /// Only database results holding an acquisition collection recorded as a curve (or as the bot's
        /// scripted forward/backward curves) qualify.
        /// </summary>
        public override bool SupportsType(IResult r)
        {
            // The cast to ProtoResult runs only after the type hint check has passed. Any
            // intention other than the two listed returns false.
            return r is DBResultWrapper result
                && result.TypeHint == DBTypesExtension.ProtoResultType.AcqCol
                && ((ProtoResult)result.InnerResult.GetResultData()).AcqCol.intention is DB.AcqCol.Intentions.Curve or DB.AcqCol.Intentions.MultiMeasurementUnit;
        }

        public override void Export(IResult r, IExportStreamCreator f)
        {
            if (!SupportsType(r))
            {
                // The type check comes before the IsExportActive check, so an unsupported result
                // throws even while the export is inactive.
                throw new ArgumentException("Result is not of valid type");
            }
            if (!IsExportActive)
            {
                return;
            }

            using SpecExportHelper helper = new SpecExportHelper(((DBResultWrapper)r).LoadAsAcqCol());
            // Converts the reference from nm/V to m/V; for example, 50 nm/V becomes 5e-8. A null
            // reference stays null through the lifted multiplication and is passed on as null.
            double? sensitivity = RefSensitivity * 1e-9;
            if (SpecOps.HasFlag(SpecExportOptions.Time))
            {
                // The time table is the only one with three columns. The other tables pass null
                // for the third header and selector, so Print writes two columns.
                Print(f, ".time", helper.GetRawData(), "t [s]", "z [m]", "d [V]", p => p.tValues, p => p.xValues, p => p.yValues);
            }
            if (SpecOps.HasFlag(SpecExportOptions.Raw))
            {
                Print(f, ".raw", helper.GetRawData(), "z [m]", "d [V]", null, p => p.xValues, p => p.yValues, null);
            }
            if (SpecOps.HasFlag(SpecExportOptions.Real))
            {
                Print(f, ".real", helper.GetForceData(sensitivity), "z [m]", "deflection [m]", null, p => p.xValues, p => p.yValues, null);
            }
            if (SpecOps.HasFlag(SpecExportOptions.Adhesion))
            {
                Print(f, ".adhesion", helper.GetAdhesionData(sensitivity, RefSpringConstant), "z [m]", "F [N]", null, p => p.xValues, p => p.yValues, null);
            }

            // The SVG plots are drawn whatever Csv says, because Csv gates only the CSV tables in
            // Print.
            SvgHelper svgHelper = new SvgHelper();
            if (SpecOps.HasFlag(SpecExportOptions.TimeSvg))
            {
                svgHelper.DrawTime(f, helper, PixelWidth, PixelHeight);
            }
            if (SpecOps.HasFlag(SpecExportOptions.RawSvg))
            {
                svgHelper.DrawRaw(f, helper, PixelWidth, PixelHeight);
            }
            if (SpecOps.HasFlag(SpecExportOptions.RealSvg))
            {
                svgHelper.DrawReal(f, helper, PixelWidth, PixelHeight);
            }
        }

        /// <summary>
        /// Written only while Csv is set: header lines "#Name [unit],value" for the curve values, then per phase a blank line, a column row
        /// and the values, with the 1-based phase number first when CsvWithCounter is set.
        /// </summary>
        private void Print(IExportStreamCreator f, string suffix, SharpPackage data, string c1, string c2, string c3,
            Func<SharpPhase, List<double>> v1, Func<SharpPhase, List<double>> v2, Func<SharpPhase, List<double>> v3)
        {
            // Csv can also be set on its own, so selected table flags produce no files while it is
            // false.
            if (!Csv)
            {
                return;
            }
            using StreamWriterWrapper w = new StreamWriterWrapper(f, suffix + CsvSuffix);
            StreamWriter sw = w.Writer;
            SharpMetaData meta = data.sharpMetaData;
            WriteValue(sw, "Sensitivity", meta.sharpSensitivity, "m/V");
            WriteValue(sw, "Adhesion force", meta.sharpAdhesionForce, "N");
            WriteValue(sw, "Adhesion interval", meta.sharpAdhesionInterval, "m");
            WriteValue(sw, "Adhesion energy", meta.sharpAdhesionEnergy, "J");
            int counter = 0;
            foreach (SharpPhase phase in data.sharpPhaseList.SharpSpec)
            {
                // The prefix is built once per phase. For example, with CsvWithCounter set and
                // Separator ";", every row of the second phase starts with "2;".
                string prefix = CsvWithCounter ? ++counter + Separator : string.Empty;
                sw.WriteLine();
                sw.WriteLine("#" + phase.phaseName);
                sw.WriteLine((CsvWithCounter ? "Phase #" + Separator : string.Empty) + c1 + Separator + c2 + (c3 == null ? string.Empty : Separator + c3));
                // The row count comes from v1. v2 and v3 are read at the same index, so each needs
                // at least as many values as v1.
                for (int i = 0; i < v1(phase).Count; i++)
                {
                    sw.WriteLine(prefix + v1(phase)[i] + Separator + v2(phase)[i] + (v3 == null ? string.Empty : Separator + v3(phase)[i]));
                }
            }
        }

        private void WriteValue(StreamWriter sw, string name, double? value, string unit)
        {
            // A null value writes nothing after the separator, as in "#Sensitivity [m/V],".
            // Numbers are formatted with the current culture.
            sw.WriteLine("#" + name + " [" + unit + "]" + Separator + value);
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter reports
        /// itself without a string literal.
        /// </summary>
        private void Notify([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
