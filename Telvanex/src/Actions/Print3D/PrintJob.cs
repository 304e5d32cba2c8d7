using Telvanex.Actions.Print3D.Logging;
using Telvanex.Classes;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static Telvanex.Actions.Print3D.PrintStructure;
using static log4net.Appender.RollingFileAppender;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// A job backed by one print file. The constructor only pre-reads the header, and the full
    /// structure is parsed the first time PrintStructure is used. Read failures are recorded in
    /// ErrorException and WasReadingSuccessful instead of being thrown, so a broken job can still
    /// be listed and deleted.
    /// </summary>
    public class PrintJob : PrintJobBase
    {
        private readonly IPrintStructureFileReader fileParser;
        private PrintStructure? printStructure;
        private readonly Shared.Units.CoordinateSystem CoordinateSystem;
        private readonly PotentiostatToolVM? potentiostat;
        public ProcessedFileInfo ProcessedFileInfo;
        public CoordinateSystemEnum CoordinateSystemEnumeration;
        public TransformationBoxVM CurrentTransformationInPrinting3DActionBase;
        public TimeSpan PrintingTime;
        public string? FileVersion { get; private set; }

        public string? LayoutName { get; private set; }

        /// <summary>
        ///     Is checked before a job can be added. Contains all "Painted" Jobs within which the Printjob collides.
        /// </summary>
        internal IList<PrintJobBase> collidingJobs = new List<PrintJobBase>();

        private static readonly log4net.ILog logger = LogFactory.GetLogger(typeof(PrintJob));

        /// <summary>
        /// The base constructor still throws when the source file or export directory is missing.
        /// Only failures from PreRead and from the layout check are caught here. Restored jobs skip
        /// the check that the layout matches the file name.
        /// </summary>
        public PrintJob(string sourceFilePath, string exportDirectory, IPrintStructureFileReader fileParser, ProcessTypeEnum processType, Shared.Units.CoordinateSystem coordinateSystem, bool isJobBeingRestored = false, PotentiostatToolVM? potentiostat = null)
               : base(sourceFilePath, exportDirectory, processType)
        {
            this.potentiostat = potentiostat;
            this.fileParser = fileParser;
            CoordinateSystem = coordinateSystem;
            RotationCenter = new Pos2D(Shared.Units.Length.Zero, Shared.Units.Length.Zero, CoordinateSystem);
            ProcessedFileInfo = new ProcessedFileInfo();

            string layoutName = "";
            try
            {
                this.NameForPresenting = Name;
                // PreRead returns the header's layout name through layoutName and may report the
                // file version through the callback.
                fileParser.PreRead(SourceFile, this, ref layoutName, delegate (string version) { this.FileVersion = version; });
                // This must be set before ValidateLayoutMatchesFileName, which reads the property.
                LayoutName = layoutName;
                if (layoutName != "")
                {
                    // A FileFormatException from this check lands in the catch below. A mismatched
                    // name therefore marks the job as unreadable instead of aborting construction.
                    if (!isJobBeingRestored)
                        ValidateLayoutMatchesFileName();
                    // Example: Name "L12_part3" with layout "L12" is presented as "_part3".
                    this.NameForPresenting = RemoveLayoutName(Name, layoutName);
                }
            }
            catch (Exception ex)
            {
                logger.Error("PreRead failed for file: " + sourceFilePath, ex);
                // No outside code can hold this instance yet, so the failure event raised here
                // reaches no subscriber. Callers must check WasReadingSuccessful after
                // constructing.
                ErrorException = ex;
                WasReadingSuccessful = false;
                /* We have to ignore the exception here, otherwise it makes trouble when trying to delete the job */
            }

        }

        public Preview3DVM Preview3DVM { get; set; }

        /// <summary>
        /// The structure is parsed once and cached. On failure an empty structure is cached, so
        /// later reads return no instructions and the file is never parsed again.
        /// </summary>
        public PrintStructure PrintStructure
        {
            get
            {
                try
                {
                    if (printStructure == null)
                        printStructure = fileParser.Read(SourceFile, this, delegate (string version) { this.FileVersion = version; });
                }
                catch (Exception ex)
                {
                    logger.Error("Read failed for file: " + SourceFile, ex);
                    ErrorException = ex;
                    WasReadingSuccessful = false;

                    /* We must ignore the exception here, otherwise, the first new action 'Printfile erroneous', will throw the exception, 
                     * as soon as the ListActionVM updates the TimeOffset. */

                    printStructure = new PrintStructure(new Pos2D(), new List<MoveInstruction>(), new Dictionary<string, string>());
                }
                return printStructure;
            }
        }

        /// <summary>
        /// <see cref="RelPotWarning"/> Raised whenever the warning changes.
        /// </summary>
        public event Action? RelPotWarningChanged;

        /// <summary>
        /// Volatile, so a warning set on one thread is seen by readers on another.
        /// </summary>
        private volatile string? relPotWarning;

        /// <summary>
        /// Non-null while (part of) this job's relative potentials lie outside the range for which the
        /// potentiostat can reliably switch the electrode. Null when nothing is out of range or no
        /// recipe is selected. Never blocks printing — only presented as a warning.
        /// </summary>
        public string? RelPotWarning
        {
            get => relPotWarning;
            private set
            {
                // Ordinal comparison limits the event to real changes. Going from null to null
                // raises nothing.
                if (string.Equals(relPotWarning, value, StringComparison.Ordinal))
                    return;
                relPotWarning = value;
                RelPotWarningChanged?.Invoke();
            }
        }

        /// <summary>
        /// <see cref="LastRelPotCheck"/> The outcome of the most recent range check, or null when no check has run yet
        /// or when none was needed (no recipe selected). Lets the caller say *why*, not just that something failed.
        /// </summary>
        public RelPotCheckResult? LastRelPotCheck { get; private set; }

        /// <summary>
        /// Description of <see cref="CheckRecommendedRange"/>'s result; the distinction between "a potential was
        /// approximated" and "no valid target existed" is what the machine acts on, so it must survive past the call itself.
        /// </summary>
        public sealed class RelPotCheckResult
        {
            public RelPotCheckResult(int notAppliedCount, int firstLine, float firstTargetVolt)
            {
                NotAppliedCount = notAppliedCount;
                FirstLine = firstLine;
                FirstTargetVolt = firstTargetVolt;
            }

            /// <summary>
            /// Voxels whose requested potential was unreachable or whose approximation was declined.
            /// <see cref="PotentiostatToolVM.GetRelPotTarget"/> can still return a usable approximation in cases where
            /// <see cref="PotentiostatToolVM.IsRelPotTargetApplied"/> rejects it, so this is deliberately decided by the
            /// acceptance test rather than by whether a target exists - otherwise the two could disagree and produce a warning
            /// claiming a potential will not be applied while the motion actually uses it.
            /// </summary>
            public int NotAppliedCount { get; }

            /// <summary>Line of the first such voxel, 1-based (0 when none).</summary>
            public int FirstLine { get; }

            /// <summary>The target potential of the first such voxel, in V (0 when none).</summary>
            public float FirstTargetVolt { get; }

            /// <summary>
            /// The invariant culture keeps "." as the decimal separator. "0.###" rounds to three
            /// places and drops trailing zeros, e.g. 0.12345 gives "0.123 V" and 0.5 gives "0.5 V".
            /// </summary>
            public string FirstTargetText => FirstTargetVolt.ToString("0.###", CultureInfo.InvariantCulture) + " V";

            /// <summary>The operator-facing warning text, or null when nothing needs to be said.</summary>
            public string? ToWarning()
            {
                if (NotAppliedCount != 0)
                    return $"Outside the recommended range: some relative potentials will not be applied " +
                           $"(first at line {FirstLine}, {FirstTargetText}).";
                return null;
            }
        }

        /// <summary>
        /// Validates that the combination of the potentiostat's current setpoint and this job's relative
        /// potentials stays within the valid potential range of the selected printing solution.
        /// </summary>
        /// <param name="potentiostat">The CurrentPrintingMode (PotentiostatVM); null disables validation</param>
        /// <exception cref="InvalidOperationException">If any resulting potential is outside the allowed range.</exception>
        public void ValidateRelativePotentials(PotentiostatToolVM potentiostat)
        {
            // These are hard limits. RelPot is in mV and Potential is in V. The method throws on
            // the first out-of-range instruction, and both bounds are allowed. Magnitudes below 1
            // mV count as unset and are skipped.
            if (potentiostat == null)
                return;

            // Every solution other than Other uses the copper-and-gold limits.
            bool isCuAu = potentiostat.PrintingSolution != PotentiostatToolVM.PrintingSolutions.Other;
            double min = isCuAu ? potentiostat.AllowedMinCopperAndGold : potentiostat.AllowedMinOther;
            double max = isCuAu ? potentiostat.AllowedMaxCopperAndGold : potentiostat.AllowedMaxOther;

            foreach (MoveInstruction instruction in PrintStructure.GetMoveInstructions())
            {
                if (Math.Abs(instruction.RelPot) < 1)
                    continue; /* No relative potential voltage is set for this point */

                // Example: a setpoint of 0.2 V and a RelPot of 150 mV give 0.2 + 0.15 = 0.35 V.
                double resultingPotential = potentiostat.Potential + instruction.RelPot / 1000.0;
                if (resultingPotential < min || resultingPotential > max)
                    throw new InvalidOperationException(
                        $"Cannot apply the relative potential {instruction.RelPot} mV ({instruction.RelPot / 1000.0} V) from file '{SourceFile}' " +
                        $"on top of the current setpoint of {potentiostat.Potential} V: the resulting potential is outside " +
                        $"the valid range of {min} V to {max} V for the selected printing solution '{potentiostat.PrintingSolution}'.");
            }
        }

        /// <summary>
        /// Checks every relative potential against the <b>recommended</b> operating range of the selected
        /// printing solution. Unlike <see cref="ValidateRelativePotentials"/> this never throws and never
        /// blocks printing - it only updates <see cref="RelPotWarning"/> and returns the outcome.
        /// </summary>
        /// <returns>The range check result; null when no potentiostat is selected so nothing was checked.</returns>
        public RelPotCheckResult? CheckRecommendedRange(PotentiostatToolVM potentiostat)
        {
            // Without a potentiostat, both the last result and the warning are cleared, so an
            // earlier warning does not linger.
            if (potentiostat == null)
            {
                LastRelPotCheck = null;
                RelPotWarning = null;
                return null;
            }

            int notAppliedCount = 0;
            int firstLine = 0;
            float firstTarget = 0;

            IList<MoveInstruction> instructions = PrintStructure.GetMoveInstructions();
            for (int i = 0; i < instructions.Count; i++)
            {
                MoveInstruction instruction = instructions[i];
                // RelPot is converted from mV to V here. When requested is false, the voxel asks
                // for no relative potential and always counts as applied.
                float target = potentiostat.GetRelPotTarget(instruction.RelPot / 1000.0, out bool requested);

                /* Decided by IsRelPotTargetApplied rather than by whether a target exists. */
                bool willApply = !requested || potentiostat.IsRelPotTargetApplied(target);
                if (!willApply)
                {
                    if (notAppliedCount == 0)
                    {
                        // This falls back to the 1-based instruction index when the instruction
                        // carries no source line.
                        firstLine = instruction.SourceLine > 0 ? instruction.SourceLine : i + 1;
                        firstTarget = target;
                    }
                    notAppliedCount++;
                }
            }

            RelPotCheckResult result = new RelPotCheckResult(notAppliedCount, firstLine, firstTarget);
            // This is set before RelPotWarning because that setter raises RelPotWarningChanged,
            // and its handlers should already see this result.
            LastRelPotCheck = result;
            RelPotWarning = result.ToWarning();
            return result;
        }

        /// <summary>
        /// <see cref="ValidateZEnvelope"/> Refuses a print file whose Z values lie outside the Z-axis travel.
        /// The relative Z positions move the stage through the Z axis exactly as the coordinates move it along X and Y,
        /// so an envelope that exceeds the travel must be rejected here - at the file stage - rather than surfacing later
        /// as a rejected position in the print loop.
        /// </summary>
        /// <param name="zRange">the Z-axis travel range</param>
        /// <exception cref="FileFormatException">If the job reaches above or below the travel of the Z axis.</exception>
        public void ValidateZEnvelope(Range<Length> zRange)
        {
            // Reading PrintStructure triggers the lazy parse. Both bounds are inclusive.
            PrintStructure structure = PrintStructure;
            if (structure.LowestRelativeZ < zRange.Min || structure.HighestRelativeZ > zRange.Max)
                throw new FileFormatException(
                    $"The print file '{SourceFile}' spans Z {structure.LowestRelativeZ} to {structure.HighestRelativeZ}, " +
                    $"which leaves the travel of the Z axis ({zRange.Min} to {zRange.Max}).");
        }

        /// <summary>
        /// Updates the start position for a print structure and forces it. This method only has an
        /// effect when the selected coordinate system is set to Substrate.
        /// </summary>
        /// <param name="worktable">The current worktable</param>
        public void UpdateStartPosition(Worktable.Worktable worktable)
        {
            // This uses the field rather than the property. If the structure has not been read
            // yet, nothing happens and no parse is triggered.
            if (CoordinateSystemEnumeration == CoordinateSystemEnum.Substrate)
            {
                printStructure?.UpdateStartPosition(worktable);
            }
        }

        public override Pos2D GetStartPos()
        {
            // This is the start position after applying Translation and rotation about
            // RotationCenter.
            return this.PrintStructure.GetStartPos(Translation, RotationCenter, RotationAngle);
        }

        public override IList<MoveInstruction> GetMoveInstructions()
        {
            // Rotation is applied here. Translation enters only through GetStartPos.
            return this.PrintStructure.GetMoveInstructions(RotationAngle);
        }

        public IList<MoveInstruction> GetMoveInstructionsWithoutRotationAngleApplied()
        {
            return this.PrintStructure.GetMoveInstructions(Angle.FromDegrees(0));
        }

        public override IList<MoveInstruction> GetAbsoluteMoveInstructions(bool ShouldInstructionsBeProcessedOrNot)
        {
            // Passing true returns only processed instructions; false returns only unprocessed
            // ones.
            IList<MoveInstruction> moveInstructions = GetMoveInstructions()
                .Where(x => x.IsProcessed == ShouldInstructionsBeProcessedOrNot)
                .ToList();

            IList<MoveInstruction> moveInstructionsWithStartPosApplied = new List<MoveInstruction>();
            Pos2D startPos = GetStartPos();
            foreach (MoveInstruction instruction in moveInstructions)
            {
                // X and Y are offset by the start position in micrometers, while Z stays relative.
                // These are new instances, so changing them leaves the structure untouched.
                moveInstructionsWithStartPosApplied.Add(new MoveInstruction(
                    instruction.X + startPos.X.ToMicrometer(),
                    instruction.Y + startPos.Y.ToMicrometer(),
                    instruction.Z,
                    instruction.Pressure,
                    instruction.RelPot,
                    instruction.HowWasTheVoxelDetected,
                    instruction.ZHeightFromLast10Voxels,
                    instruction.IsProcessed
                ));
            }
            return moveInstructionsWithStartPosApplied;
        }

        public void SetInstructionsToProcessed(int numberOfAdditionalProcessedVoxels)
        {
            this.PrintStructure.SetInstructionsToProcessed(numberOfAdditionalProcessedVoxels);
        }

        public void ModifyInstructions(IList<VoxelDetection> howVoxelsWereDetected)
        {
            this.PrintStructure.ModifyInstructions(howVoxelsWereDetected);
        }

        /// <summary>
        /// Finalizes the job by copying logfiles to their desired filenames.
        /// </summary>
        /// <param name="printStart">The time the print started.</param>
        public override void FinalizeJob(DateTime printStart)
        {
            // The .mat file is copied only when it sits next to the source file. The CSV is
            // written only while the source file still exists.
            string matFile = Path.ChangeExtension(SourceFile, ".mat");
            string fname = GetFileNameForOutput();

            if (File.Exists(matFile))
            {
                File.Copy(matFile, ExportFileNaming.GetAvailablePath(GetPathToTimestampedFile(exportDirectory, fname + ".mat", printStart)));
            }

            if (File.Exists(SourceFile))
            {
                string csvFile = ExportFileNaming.GetAvailablePath(GetPathToTimestampedFile(exportDirectory, fname + ".csv", printStart));
                PrintStructureFileWriter writer = new PrintStructureFileWriter(CoordinateSystem);
                // This writes the stage coordinate-system tag into the cached structure before
                // export, and the tag stays there after the call.
                PrintStructure.HashtagParameters[PrintStructureTagContainer.CoordinateSystemTag] = PrintStructureTagContainer.NameOfStageCoordinateSystem;
                writer.Write(this, csvFile, ProcessType);
            }
        }

        /// <summary>
        /// Returns the base name under which a print file ends up in the export directory.
        ///
        /// When a substrate name is known, every occurrence of the layout name in the file name is replaced by the
        /// substrate name, so the export carries the substrate it was printed on. Should the layout not occur at all,
        /// the substrate name is prefixed.
        ///
        /// The layout is taken from the header of the file itself rather than a caller-supplied value. Renaming happens
        /// on the name rather than on the full path, because the path can contain the layout name as a directory.
        /// </summary>
        /// <param name="fileName">The file name the export is based on; the source file name is used when this is left empty.</param>
        public string GetFileNameForOutput(string fileName = "")
        {
            // Examples with substrate "S7": "L12_part3" with layout "l12" becomes "S7_part3" (case
            // is ignored), and "part3" becomes "S7_part3". A blank substrate name leaves the name
            // unchanged.
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.GetFileNameWithoutExtension(SourceFile);

            string substrateName = StoringAndRestoringData.SubstrateName;
            if (string.IsNullOrWhiteSpace(substrateName))
            {
                logger.Warn("No substrate name is set; exporting '" + fileName + "' under its own name.");
                return fileName;
            }

            string layout = GetLayoutNameFromHeader();
            if (layout.Length > 0)
            {
                string renamed = ReplaceIgnoringCase(fileName, layout, substrateName);
                // When the substrate name equals the matched layout text exactly, nothing changes,
                // and the name falls through to the prefix branch.
                if (!string.Equals(renamed, fileName, StringComparison.Ordinal))
                    return renamed;

                logger.Warn($"Layout '{layout}' does not occur in file name '{fileName}'; " +
                            $"prefixing the substrate name instead so the export still carries it.");
            }

            return substrateName + "_" + fileName;
        }

        /// <summary>The layout the file declares in its header, trimmed; empty when the header does not declare one.</summary>
        private string GetLayoutNameFromHeader()
        {
            // A missing or whitespace-only tag yields an empty name, which skips renaming.
            if (!PrintStructure.HashtagParameters.TryGetValue(PrintStructureTagContainer.LayoutTag, out string? layout)
                || string.IsNullOrWhiteSpace(layout))
                return string.Empty;

            return layout.Trim();
        }

        /// <summary>Case-insensitive replace, keeping the replacement exactly as specified (no case mixing).</summary>
        private static string ReplaceIgnoringCase(string text, string oldValue, string newValue)
        {
            // Matches do not overlap, and scanning resumes after each replacement, so inserted
            // text is never rescanned. For example, "ABab" with "ab" replaced by "X" gives "XX".
            // oldValue must be non-empty, and the only caller checks its length first.
            StringBuilder sb = new StringBuilder(text.Length);
            int searchFrom = 0;
            int found = text.IndexOf(oldValue, searchFrom, StringComparison.OrdinalIgnoreCase);
            while (found >= 0)
            {
                sb.Append(text, searchFrom, found - searchFrom);
                sb.Append(newValue);
                searchFrom = found + oldValue.Length;
                found = text.IndexOf(oldValue, searchFrom, StringComparison.OrdinalIgnoreCase);
            }
            sb.Append(text, searchFrom, text.Length - searchFrom);
            return sb.ToString();
        }

        private static string RemoveLayoutName(string name, string layoutName)
        {
            // The scan restarts from the beginning after each removal, so occurrences formed by
            // joining the remaining text are removed too. For example, "laLAYOUTyout" minus
            // "layout" leaves "layout", then nothing. If nothing is left, the original name is
            // kept.
            string trimmedLayoutName = layoutName.Trim();
            if (trimmedLayoutName.Length == 0)
                return name;

            string cleanedName = name;
            int found = cleanedName.IndexOf(trimmedLayoutName, StringComparison.OrdinalIgnoreCase);
            while (found >= 0)
            {
                cleanedName = cleanedName.Remove(found, trimmedLayoutName.Length);
                found = cleanedName.IndexOf(trimmedLayoutName, StringComparison.OrdinalIgnoreCase);
            }

            return cleanedName.Length > 0 ? cleanedName : name;
        }

        /// <summary>
        /// The match is case-insensitive. A FileFormatException is thrown when the header's layout
        /// does not occur in Name.
        /// </summary>
        private int ValidateLayoutMatchesFileName()
        {
            // Find position of layout name in the filename
            int idx = Name.IndexOf(LayoutName.Trim(), StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                throw new FileFormatException("Printfile error: Layout name in the printfile header is not found in the printfile name");
            }
            return idx;
        }

        /// <summary>
        /// Gets the boundary box the actual machine and not theory.
        /// </summary>
        public override BoundingBox GetBoundingBox()
        {
            // Once the job is in the list, the box is the processed extents shifted by the current
            // start position, so a new translation moves the box. Z always starts at 0.
            if (IsJobAddedToListTool)
            {
                Pos2D startPos = GetStartPos();
                return new BoundingBox(
                    startPos.X + ProcessedFileInfo.ProcessedMinX,
                    startPos.X + ProcessedFileInfo.ProcessedMaxX,
                    startPos.Y + ProcessedFileInfo.ProcessedMinY,
                    startPos.Y + ProcessedFileInfo.ProcessedMaxY,
                    Length.FromMicrometer(0),
                    ProcessedFileInfo.ProcessedHighestRelativeZ);

            }
            else
            {
                return GetBoundingInTheory();
            }
        }

        /// <summary>
        /// Gets the boundary box of the not yet processed move instructions in absolute coordinates.
        /// </summary>
        public BoundingBox GetBoundingInTheory()
        {
            // Only unprocessed instructions are covered. maxZ starts at 0, so the box never
            // extends below Z 0. With no unprocessed instructions, X and Y stay at their seed
            // values (min = double.MaxValue, max = double.MinValue).
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxZ = 0;
            IList<MoveInstruction> instructions = this.GetAbsoluteMoveInstructions(false);
            foreach (MoveInstruction instruction in instructions)
            {
                if (instruction.X < minX)
                {
                    minX = instruction.X;
                }

                if (instruction.Y < minY)
                {
                    minY = instruction.Y;
                }

                if (instruction.Z > maxZ)
                {
                    maxZ = instruction.Z;
                }

                if (instruction.X > maxX)
                {
                    maxX = instruction.X;
                }

                if (instruction.Y > maxY)
                {
                    maxY = instruction.Y;
                }
            }

            return new BoundingBox(
                Length.FromMicrometer(minX),
                Length.FromMicrometer(maxX),
                Length.FromMicrometer(minY),
                Length.FromMicrometer(maxY),
                Length.FromMicrometer(0),
                Length.FromMicrometer(maxZ));
        }

        public override void UpdateTransformation(Vector2D translation, Angle rotationAngle, Pos2D rotationCenter)
        {
            Translation = translation;
            RotationAngle = rotationAngle;
            RotationCenter = rotationCenter;
        }

        public override void UpdateTransformation(TransformationBoxVM transformation)
        {
            Translation = new Vector2D(transformation.TranslationX.QuantifiedValue, transformation.TranslationY.QuantifiedValue);
            RotationCenter = new Pos2D(transformation.RotationCenterX.QuantifiedValue, transformation.RotationCenterY.QuantifiedValue, CoordinateSystem);
            RotationAngle = transformation.RotationAngle.QuantifiedValue;
        }

        public override void ResetTransformation()
        {
            Translation = new Vector2D();
            RotationAngle = new Angle();
            RotationCenter = new Pos2D(Length.Zero, Length.Zero, CoordinateSystem);
        }

        /// <summary>
        /// Resets the PrintJob transformation to their default values with Substrate Coordinate system usage.
        /// </summary>
        /// <param name="transformation">the transformation object where values are reset</param>
        public override void ResetTransformation(TransformationBoxVM transformation)
        {
            // Translation always returns to zero. In Substrate mode, the rotation center and angle
            // are taken from the box instead of being zeroed.
            Translation = new Vector2D();
            RotationAngle = new Angle();
            RotationCenter = new Pos2D(Length.Zero, Length.Zero, CoordinateSystem);

            if (this.CoordinateSystemEnumeration == CoordinateSystemEnum.Substrate)
            {
                // Sets RotationCenter to initial values
                RotationCenter = new Pos2D(transformation.RotationCenterX.QuantifiedValue, transformation.RotationCenterY.QuantifiedValue, CoordinateSystem);

                // Sets RotationAngle to initial values
                RotationAngle = transformation.RotationAngle.QuantifiedValue;
            }
        }

        public override void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction, Pressure pressureNegative, Pressure pressurePositive, Time negativePressureHoldTime, Time positivePressureHoldTime, uint maxConsecutiveTipBreaths, uint maxPerProbeTipBreaths, uint maxPerPrintListTipBreaths)
        {
            // This overload also replaces pressures, hold times and tip-breath limits. The
            // four-argument overload leaves them as they are.
            TimeoutDuration = timeoutDuration;
            TimeOutAction = timeOutAction;
            TipBreathingTimeoutDuration = tipBreathingTimeoutDuration;
            TipBreathingTimeOutAction = tipBreathingTimeOutAction;

            PressureNegative = pressureNegative;
            PressurePositive = pressurePositive;
            // Hold times are converted from Time to TimeSpan via seconds.
            NegativePressureHoldTime = TimeSpan.FromSeconds(negativePressureHoldTime.ToSeconds());
            PositivePressureHoldTime = TimeSpan.FromSeconds(positivePressureHoldTime.ToSeconds());

            MaxPerProbeTipBreaths = maxPerProbeTipBreaths;
            MaxConsecutiveTipBreaths = maxConsecutiveTipBreaths;
            MaxPerPrintListTipBreaths = maxPerPrintListTipBreaths;
        }

        public override void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction)
        {
            // Pressures, hold times and tip-breath limits stay unchanged.
            TimeoutDuration = timeoutDuration;
            TimeOutAction = timeOutAction;
            TipBreathingTimeoutDuration = tipBreathingTimeoutDuration;
            TipBreathingTimeOutAction = tipBreathingTimeOutAction;
        }
    }
}
