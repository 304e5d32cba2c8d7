/*
 * Represents one 3D print job read from a source file. The constructor only pre-reads the file
 * through the injected reader; the full PrintStructure is parsed on first access and then cached.
 * Move instructions, the start position and bounding boxes all come from that cached structure
 * combined with the job's translation, rotation angle and rotation center, which the
 * UpdateTransformation and ResetTransformation overloads set. Read failures do not escape: they
 * are logged and recorded in ErrorException and WasReadingSuccessful. After printing, FinalizeJob
 * writes results to the export directory under names built by GetFileNameForOutput, while
 * ProcessedFileInfo holds the extent of moves already processed.
 */
using System;
using Telvanex.Shared.Logging;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Classes;
using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
	public class PrintJob : PrintJobBase
	{
		public Preview3DVM Preview3DVM { get; set; }
		private static readonly log4net.ILog logger = LogFactory.GetLogger(typeof(PrintJob));

		private readonly IPrintStructureFileReader fileParser;
		private PrintStructure printStructure;
		/// <summary>
		/// Passed to every Pos2D this job creates and to the CSV writer in FinalizeJob.
		/// </summary>
		private readonly CoordinateSystem CoordinateSystem;


		public ProcessedFileInfo ProcessedFileInfo;
		public CoordinateSystemEnum CoordinateSystemEnumeration;

		public TransformationBoxVM CurrentTransformationInPrinting3DActionBase;
		public TimeSpan PrintingTime;

		internal IList<PrintJobBase> collidingJobs = new List<PrintJobBase>();

		public PrintJob(string sourceFilePath, string exportDirectory, IPrintStructureFileReader fileParser, ProcessTypeEnum processType, CoordinateSystem coordinateSystem) : base(sourceFilePath, exportDirectory, processType)
		{
			this.fileParser = fileParser;
			this.CoordinateSystem = coordinateSystem;
			// Rotation starts about the origin of the job's coordinate system; ResetTransformation
			// restores the same value.
			this.RotationCenter = new Pos2D(Length.Zero, Length.Zero, this.CoordinateSystem);

			this.ProcessedFileInfo = new ProcessedFileInfo();

			try
			{
				// Only a pre-read happens here, and the full parse waits for the first
				// PrintStructure access. A failure does not throw out of the constructor, so
				// callers must check WasReadingSuccessful.
				fileParser.PreRead(this.SourceFile, this);
			}
			catch (Exception e1)
			{
				// preread should just open the file - if it fails there is some issue with the file or the path being too long.
				logger.Error($"PreRead failed for file: {sourceFilePath}", e1);
				this.ErrorException = e1;
				this.WasReadingSuccessful = false;
			}
		}


		public PrintStructure PrintStructure
		{
			get
			{
				try
				{
					// The parsed structure is kept in the field, so Read runs only on the first
					// access.
					if (this.printStructure == null)
					{
						this.printStructure = this.fileParser.Read(SourceFile, this);
					}
				}
				catch (Exception e1)
				{
					logger.Error($"Read failed for file: {SourceFile}", e1);
					this.ErrorException = e1;
					this.WasReadingSuccessful = false;
					// An empty structure is cached instead of null, so GetMoveInstructions and the
					// other callers need no null checks; because the field is now set, Read is not
					// retried on later accesses.
					this.printStructure = new PrintStructure(new Pos2D(), new List<MoveInstruction>(), new Dictionary<string, string>());
				}


				return this.printStructure;
			}
		}

		/// <summary>
		/// Updates the start position. Only works with the StagePositioning
		/// </summary>
		/// <param name="worktable">Worktable.</param>
		public void UpdateStartPosition(Worktable.Worktable worktable)
		{
			// Reads the field rather than the property, so nothing happens until the structure has
			// been loaded, and only substrate-coordinate jobs are updated.
			if (CoordinateSystemEnumeration == CoordinateSystemEnum.Substrate)
			{
				this.printStructure?.UpdateStartPosition(worktable);
			}
		}

		public override Pos2D GetStartPos()
		{
			// The start position depends on the current translation and on the rotation about
			// RotationCenter, so it changes whenever the transformation is updated.
			return this.PrintStructure.GetStartPos(this.Translation, this.RotationCenter, this.RotationAngle);
		}
		public override IList<MoveInstruction> GetMoveInstructions()
		{
			// Instructions come back rotated by RotationAngle but still relative to the start
			// position; GetAbsoluteMoveInstructions adds that offset.
			return this.PrintStructure.GetMoveInstructions(RotationAngle);
		}

		public IList<MoveInstruction> GetMoveInstructionsWithoutRotationAngleApplied()
		{
			return this.PrintStructure.GetMoveInstructions(Angle.FromDegrees(0));
		}

		public override IList<MoveInstruction> GetAbsoluteMoveInstructions(bool ShouldInstructionsBeProcessedOrNot)
		{
			IList<MoveInstruction> absoluteInstructions = new List<MoveInstruction>();
			// Keeps only instructions whose IsProcessed equals the flag: false gives the moves
			// still to print, true the ones already printed.
			List<MoveInstruction> BeforeAbsoluteSelectedInstructions = this.GetMoveInstructions().Where(x => x.IsProcessed == ShouldInstructionsBeProcessedOrNot).ToList();

			Pos2D startPos = this.GetStartPos();

			foreach (MoveInstruction source in BeforeAbsoluteSelectedInstructions)
			{
				// Only X and Y are shifted, with the start position converted to micrometers; a
				// move at X 100 with a start X of 2 mm becomes X 2100. Z and all other fields are
				// copied unchanged.
				absoluteInstructions.Add(new MoveInstruction(source.X + startPos.X.ToMicrometer(), source.Y + startPos.Y.ToMicrometer(), source.Z, source.Pressure, source.RelPot, source.HowWasTheVoxelDetected, source.ZHeightFromLast10Voxels, source.IsProcessed));
			}
			return absoluteInstructions;
		}

		/// <summary>
		/// Changes the state of the instructions to processed it the specified number of voxels
		/// </summary>
		/// <param name="numberOfAdditionalProcessedVoxels">The count of new to be set to printed voxels.</param>
		public void SetInstructionsToProcessed(int numberOfAdditionalProcessedVoxels)
		{
			this.PrintStructure.SetInstructionsToProcessed(numberOfAdditionalProcessedVoxels);
		}

		/// <summary>
		/// Used to change the move instructions according to the issues that happened during printing
		/// </summary>
		/// <param name="howVoxelsWereDetected"></param>
		public void ModifyInstructions(IList<Telvanex.Actions.Print3D.Logging.VoxelDetection> howVoxelsWereDetected)
		{
			this.PrintStructure.ModifyInstructions(howVoxelsWereDetected);
		}
		/// <summary>
		/// Copies the Source-file and the created Log-File to the Export directory
		/// </summary>
		/// <param name="printStart"></param>
		public override void FinalizeJob(DateTime printStart)
		{
			// The .mat file is looked for beside the source file under the same name, so a source
			// named part.txt gives part.mat.
			string interpretedMatFile = System.IO.Path.ChangeExtension(this.SourceFile, ".mat");
			string jobSuffix = GetFileNameForOutput();

			if (System.IO.File.Exists(interpretedMatFile))
			{
				// Copied only when it exists; File.Copy without overwrite throws if the
				// timestamped target is already there.
				System.IO.File.Copy(interpretedMatFile, GetPathToTimestampedFile(this.exportDirectory, jobSuffix + ".mat", printStart));
			}

			if (System.IO.File.Exists(this.SourceFile))
			{
				string latestPrinted_Log_FilePath = GetPathToTimestampedFile(this.exportDirectory, jobSuffix + ".csv", printStart);

				var writer = new PrintStructureFileWriter(this.CoordinateSystem);

				// The coordinate system tag on the cached structure is overwritten before writing,
				// so the CSV is marked as stage coordinates; the change stays on this job
				// afterwards.
				this.PrintStructure.HashtagParameters[PrintStructureTagContainer.CoordinateSystemTag] = PrintStructureTagContainer.NameOfStageCoordinateSystem;
				writer.Write(this, latestPrinted_Log_FilePath, ProcessType);
			}
		}
		/// <summary>
		/// Gives back the file name Suffix for output files created by the Printing of the file. It gives back the file name, which was written in the run-at-layout-step for this substrate.
		/// </summary>
		/// <returns>The file name for csv output.</returns>
		public string GetFileNameForOutput(string fileName = "")
		{
			// An empty or omitted argument falls back to the source file name without extension.
			if (string.IsNullOrEmpty(fileName))
			{
				fileName = System.IO.Path.GetFileNameWithoutExtension(this.SourceFile);
			}
			// Example: with a layout tag value of L1 and a substrate name of S7, the name L1_part
			// becomes S7_part; without the tag it becomes S7_L1_part.
			if (this.PrintStructure.HashtagParameters.ContainsKey(PrintStructureTagContainer.LayoutTag))
			{
				return fileName.Replace(this.PrintStructure.HashtagParameters[PrintStructureTagContainer.LayoutTag], StoringAndRestoringData.SubstrateName);
			}
			else
			{
				return $"{StoringAndRestoringData.SubstrateName}_{fileName}";
			}
		}

		public override BoundingBox GetBoundingBox()
		{
			// Once the job is in the list tool, the box covers only the processed extent recorded
			// in ProcessedFileInfo, shifted by the start position, with Z running from 0 to the
			// highest relative Z.
			if (this.IsJobAddedToListTool)
			{
				Pos2D startPos = this.GetStartPos();
				Length minX = startPos.X + ProcessedFileInfo.ProcessedMinX;
				Length maxX = startPos.X + ProcessedFileInfo.ProcessedMaxX;
				Length minY = startPos.Y + ProcessedFileInfo.ProcessedMinY;
				Length maxY = startPos.Y + ProcessedFileInfo.ProcessedMaxY;
				Length minZ = Length.FromMicrometer(0);
				Length maxZ = ProcessedFileInfo.ProcessedHighestRelativeZ;
				return new BoundingBox(minX, maxX, minY, maxY, minZ, maxZ);
			}
			else
			{
				// Otherwise the box is computed from the moves still to print.
				BoundingBox theoryBoundingBox = this.GetBoundingInTheory();

				return theoryBoundingBox;
			}
		}

		public BoundingBox GetBoundingInTheory()
		{
			// Seeded with opposite extremes so the first instruction sets all four X/Y bounds;
			// with no unprocessed instructions they stay at these extremes. Z starts at 0, so the
			// top is never below 0.
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxZ = 0;

			// Absolute positions in micrometers of the moves not yet processed.
			IList<MoveInstruction> myList = this.GetAbsoluteMoveInstructions(false);
			foreach (MoveInstruction item in myList)
			{
				if (item.X < minX)
				{
					minX = item.X;
				}
				if (item.Y < minY)
				{
					minY = item.Y;
				}
				if (item.Z > maxZ)
				{
					maxZ = item.Z;
				}
				if (item.X > maxX)
				{
					maxX = item.X;
				}
				if (item.Y > maxY)
				{
					maxY = item.Y;
				}
			}
			return new BoundingBox(Length.FromMicrometer(minX), Length.FromMicrometer(maxX), Length.FromMicrometer(minY), Length.FromMicrometer(maxY), Length.FromMicrometer(0), Length.FromMicrometer(maxZ));
		}

		public override void UpdateTransformation(Vector2D translation, Angle rotationAngle, Pos2D rotationCenter)
		{
			this.Translation = translation;
			this.RotationAngle = rotationAngle;
			this.RotationCenter = rotationCenter;
		}

		/// <summary>
		/// Unlike the three-argument overload, this builds the rotation center in this job's
		/// coordinate system from the box's X and Y values.
		/// </summary>
		public override void UpdateTransformation(TransformationBoxVM transformation)
		{
			this.Translation = new Vector2D(transformation.TranslationX.QuantifiedValue, transformation.TranslationY.QuantifiedValue);
			this.RotationCenter = new Pos2D(transformation.RotationCenterX.QuantifiedValue, transformation.RotationCenterY.QuantifiedValue, this.CoordinateSystem);
			this.RotationAngle = transformation.RotationAngle.QuantifiedValue;
		}

		public override void ResetTransformation()
		{
			this.Translation = new Vector2D();
			this.RotationAngle = new Angle();
			this.RotationCenter = new Pos2D(Length.Zero, Length.Zero, this.CoordinateSystem);
		}

		/// <summary>
		/// Translation is always cleared. Substrate-coordinate jobs then take their rotation center
		/// and angle from the box; other jobs go back to the origin and zero angle.
		/// </summary>
		public override void ResetTransformation(TransformationBoxVM transformation)
		{
			this.Translation = new Vector2D();
			this.RotationAngle = new Angle();
			this.RotationCenter = new Pos2D(Length.Zero, Length.Zero, this.CoordinateSystem);

			if (this.CoordinateSystemEnumeration == CoordinateSystemEnum.Substrate)
			{
				this.RotationCenter = new Pos2D(transformation.RotationCenterX.QuantifiedValue, transformation.RotationCenterY.QuantifiedValue, this.CoordinateSystem);
				this.RotationAngle = transformation.RotationAngle.QuantifiedValue;
			}
		}
		public override void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction, Pressure pressureNegative,
		Pressure pressurePositive, Time negativePressureHoldTime, Time positivePressureHoldTime,
		uint maxConsecutiveTipBreaths, uint maxPerProbeTipBreaths, uint maxPerPrintListTipBreaths)
		{
			this.TimeoutDuration = timeoutDuration;
			this.TimeOutAction = timeOutAction;

			this.TipBreathingTimeoutDuration = tipBreathingTimeoutDuration;
			this.TipBreathingTimeOutAction = tipBreathingTimeOutAction;

			this.PressureNegative = pressureNegative;
			this.PressurePositive = pressurePositive;

			// Hold times are stored as TimeSpan, converted through seconds.
			this.NegativePressureHoldTime = TimeSpan.FromSeconds(negativePressureHoldTime.ToSeconds());
			this.PositivePressureHoldTime = TimeSpan.FromSeconds(positivePressureHoldTime.ToSeconds());

			this.MaxPerProbeTipBreaths = maxPerProbeTipBreaths;
			this.MaxConsecutiveTipBreaths = maxConsecutiveTipBreaths;
			this.MaxPerPrintListTipBreaths = maxPerPrintListTipBreaths;
		}
		/// <summary>
		/// Sets only the two timeouts and their actions; pressures, hold times and tip-breath
		/// limits keep their previous values.
		/// </summary>
		public override void UpdateTimeoutConfiguration(Time timeoutDuration, TimeOutAction timeOutAction, Time tipBreathingTimeoutDuration, TimeOutAction tipBreathingTimeOutAction)
		{
			this.TimeoutDuration = timeoutDuration;
			this.TimeOutAction = timeOutAction;

			this.TipBreathingTimeoutDuration = tipBreathingTimeoutDuration;
			this.TipBreathingTimeOutAction = tipBreathingTimeOutAction;
		}
	}

	/// <summary>
	/// Reports on the positions and Z values of the moves that were processed
	/// </summary>
	public class ProcessedFileInfo
	{
		/// <summary>
		/// All extents default to zero, which the parameterless constructor keeps.
		/// </summary>
		public Length ProcessedMaxX = Length.FromMicrometer(0);
		public Length ProcessedMaxY = Length.FromMicrometer(0);
		public Length ProcessedMinX = Length.FromMicrometer(0);
		public Length ProcessedMinY = Length.FromMicrometer(0);
		public Length ProcessedHighestRelativeZ = Length.FromMicrometer(0);

		public bool wasAtLeastPartOfTheJobProcessed = false;

		public ProcessedFileInfo(Length _ProcesedMaxX, Length _ProcesedMinX, Length _ProcesedMaxY, Length _ProcesedMinY, Length _ProcessedRelativeMaxZ, bool _wasAtLeastPartOfTheJobProcessed)
		{
			this.ProcessedMaxX = _ProcesedMaxX;
			this.ProcessedMinX = _ProcesedMinX;

			this.ProcessedMaxY = _ProcesedMaxY;
			this.ProcessedMinY = _ProcesedMinY;

			this.ProcessedHighestRelativeZ = _ProcessedRelativeMaxZ;

			this.wasAtLeastPartOfTheJobProcessed = _wasAtLeastPartOfTheJobProcessed;
		}

		public ProcessedFileInfo() { }
	}
}
