/*
 * Plots measured curves in a WPF control, showing each curve against time or force and in an
 * absolute or a frequency domain. Changing PlotDomain, PlotShape or the parameters takes a
 * snapshot of the current settings as a WpfCurveState and adds a task to TaskWaitingList. The
 * matching Do* override later receives that state, loads forces where needed, and rebuilds the
 * coordinate systems through ResetDisplayedInfo or DoDomainChange. It then calls
 * ProcessAllZoomedCurves, which subsamples each visible curve at the renderer's pixel size and
 * passes the result to PlotSwitcher or FourierPlotSwitcher to fill each CurveInfo's PlotPackage.
 * CoordSysBeta_Copy keeps the absolute-domain coordinate systems while the frequency domain is
 * shown.
 */
using CurveAnalysisAPI;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.ProjectViewer
{
	/// <summary>
	/// Interaction logic for CurvePlotter.xaml
	/// </summary>
	public partial class CurvePlotter : BasePlotter, INotifyPropertyChanged
	{
		private ControlVisibility ctrlVisibility;
		/// <summary>
		/// Holds the coordinate systems that were active when the frequency domain was entered.
		/// DoDomainChange puts them back on a return to Absolute, and UpdateFourierCoordSystem
		/// reads their handles and x units. It stays null until the first switch to Frequency.
		/// </summary>
		private List<CoordSysInfo> CoordSysBeta_Copy = null;

		/// <summary>
		/// Raises a change notification on every set, even when the value is unchanged;
		/// ResetDisplayedInfo sets it each time it rebuilds the display.
		/// </summary>
		public ControlVisibility CtrlVisibility { get => ctrlVisibility; set { ctrlVisibility = value; Notify(); } }

		private PlotDomains plotDomain = PlotDomains.Absolute;
		/// <summary>
		/// Setting the same value does nothing. A new value is always stored and notified, but a
		/// ChangeDomain task is queued only when IsReadyForTask allows it, so an early change is
		/// kept without being drawn.
		/// </summary>
		public PlotDomains PlotDomain
		{
			get => plotDomain;
			set
			{

				if (plotDomain == value)
					return;

				plotDomain = value;
				Notify();
				if (IsReadyForTask(WorkerTasks.ChangeDomain))
					TaskWaitingList.Add(new BasePlotterTasks(SetCurrentState(), WorkerTasks.ChangeDomain));

			}
		}

		private PlotShapes plotShape = PlotShapes.Time;
		public PlotShapes PlotShape
		{
			get => plotShape;
			set
			{

				if (plotShape == value)
					return;

				// Tests the old shape. The domain field is written directly rather than through
				// PlotDomain, so no separate ChangeDomain task is queued. The ChangeShape snapshot
				// taken below already carries Absolute and the new shape.
				if (plotDomain == PlotDomains.Frequency || plotShape == default(PlotShapes))
				{
					plotDomain = PlotDomains.Absolute;
					Notify("PlotDomain");
				}
				plotShape = value;
				Notify();
				if (IsReadyForTask(WorkerTasks.ChangeShape))
					TaskWaitingList.Add(new BasePlotterTasks(SetCurrentState(), WorkerTasks.ChangeShape));
			}
		}

		/// <summary>
		/// Sets DataContext to the control itself so bindings can resolve against CtrlVisibility,
		/// PlotDomain and PlotShape.
		/// </summary>
		public CurvePlotter() : base()
		{
			InitializeComponent();
			InitXamlObjects(plotrenderer, toolbarsp, compactmodebtn);
			DataContext = this;
		}

		/// <summary>
		/// Stores the named XAML elements in compactModeBtn, toolbarSp and plotRenderer. It has to
		/// run after InitializeComponent has created them.
		/// </summary>
		private void InitXamlObjects(PlotRenderer plotrenderer, StackPanel toolbarsp, Button compactmodebtn)
		{
			compactModeBtn = compactmodebtn;
			toolbarSp = toolbarsp;
			plotRenderer = plotrenderer;
		}



		/// <summary>
		/// Cycles the y unit of each scalable coordinate system. mV becomes nm when a sensitivity
		/// exists, nm becomes nN when a spring constant also exists, and nm or nN otherwise returns
		/// to mV with a factor of 1000. The continue statements stop a system that was just
		/// converted from being converted again in the same pass.
		/// </summary>
		protected override void ToggleButton_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{

			foreach (CoordSysInfo x in CoordSysInfo.Where(x => x.isScalable))
			{
				if (x.GraphUnitY.Equals(PlotterStrings.Unit_mV))
				{
					// Without a sensitivity an mV axis stays in mV, because neither of the later
					// branches matches mV.
					if (ComputableParameters.ProjSensitivity != null)
					{
						x.GraphUnitY = PlotterStrings.Unit_nm;
						x.scalingFactorY = 1e9 * ComputableParameters.ProjSensitivity.Value.ToSI();
						continue;
					}
				}
				// An nm axis with a sensitivity but no spring constant skips this branch and falls
				// through to the mV branch below.
				if (x.GraphUnitY.Equals(PlotterStrings.Unit_nm))
				{
					if (ComputableParameters.ProjSensitivity != null)
					{
						if (ComputableParameters.ProjSpringConst != null)
						{
							x.GraphUnitY = PlotterStrings.Unit_nN;
							// The factor multiplies both SI values by 1e9. For example, a
							// sensitivity of 2e-8 and a spring constant of 0.1 give 1e9 * 2e-8 *
							// 0.1 = 2.
							x.scalingFactorY = 1e9 * ComputableParameters.ProjSensitivity.Value.ToSI() * ComputableParameters.ProjSpringConst.Value.ToSI();
							continue;
						}
					}
				}
				if (x.GraphUnitY.Equals(PlotterStrings.Unit_nm) || x.GraphUnitY.Equals(PlotterStrings.Unit_nN))
				{
					x.GraphUnitY = PlotterStrings.Unit_mV;
					x.scalingFactorY = 1000;

				}



			}

			// Rebuilds the rulers on both sides so the new unit labels and scales appear; the
			// event is marked handled so it goes no further.
			UpdateSideRuler(ref SideRulers, CoordSysInfo, GraphSide.Left);
			UpdateSideRuler(ref SideRulers, CoordSysInfo, GraphSide.Right);
			e.Handled = true;
		}

		/// <summary>
		/// Without parameters no state can be built, so nothing is queued. Otherwise a
		/// ChangeParameters task with a fresh snapshot is queued, provided IsReadyForTask agrees.
		/// </summary>
		protected override void ChangeParameters()
		{
			if (ComputableParameters == null)
			{
				return; //no state to change "parameters" on!
			}

			if (IsReadyForTask(WorkerTasks.ChangeParameters))
				TaskWaitingList.Add(new BasePlotterTasks(SetCurrentState(), WorkerTasks.ChangeParameters));
		}


		/// <summary>
		/// Adds conditions on top of the base check: parameters must exist and neither shape nor
		/// domain may be at its enum default.
		/// </summary>
		protected override bool IsReadyForTask(WorkerTasks task)
		{
			bool baseReady = base.IsReadyForTask(task);
			bool wpfOK = ComputableParameters != null && PlotShape != default(PlotShapes) && PlotDomain != default(PlotDomains);
			return baseReady && wpfOK;
		}

		/// <summary>
		/// Gives the control keyboard focus as a side effect of taking the snapshot. The Cast
		/// throws if any plotted content is not a CurvePlotContent.
		/// </summary>
		protected override WpfBaseState SetCurrentState()
		{
			Focusable = true;
			Keyboard.Focus(this);
		return new WpfCurveState(base.SetCurrentState(), PlottedContents.Cast<CurvePlotContent>().ToList(), ComputableParameters, PlotDomain, PlotShape);
		}
		/// <summary>
		/// Starting state: no contents, Absolute domain and Time shape, matching the field
		/// initializers above.
		/// </summary>
		protected override WpfBaseState InitCurrentState()
		{
			//set to wpf state, start it up, done.
			return new WpfCurveState(base.InitCurrentState(), new List<CurvePlotContent>(), ComputableParameters, PlotDomains.Absolute, PlotShapes.Time);
		}

		/// <summary>
		/// Every content reloads its force from the new sensitivity and spring constant before
		/// ResetDisplayedInfo rebuilds the axes and samples, so the rebuilt display uses values
		/// from the new parameters.
		/// </summary>
		protected override void DoParametersChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed)
		{
			//necessary to first recreate the forces to be in the right voltage
			WpfCurveState wpfState = CastToWpfState(state);
			foreach (CurvePlotContent content in wpfState.newContents)
			{
				content.LoadForce(wpfState.newParameters.ProjSensitivity.ToNullableDbl(), wpfState.newParameters.ProjSpringConst.ToNullableDbl());
			}

			ResetDisplayedInfo(wpfState, ref toBeDisplayed);
		}
		/// <summary>
		/// Forces are loaded only when the Force shape is shown, and only into contents that have
		/// not loaded them yet. The display is then rebuilt from scratch.
		/// </summary>
		protected override void DoContentsChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed)
		{
			//first we down load the force into the objects.

			WpfCurveState wpfState = CastToWpfState(state);
			if (wpfState.newShape == PlotShapes.Force)
			{
				if (wpfState.newContents.Any(x => !x.isForceLoaded))
				{
					foreach (var t in wpfState.newContents.Where(x => !x.isForceLoaded))
					{
						t.LoadForce(wpfState.newParameters.ProjSensitivity.ToNullableDbl(), wpfState.newParameters.ProjSpringConst.ToNullableDbl());
					}
				}
			}

			ResetDisplayedInfo(wpfState, ref toBeDisplayed);
		}

		/// <summary>
		/// Works the same way as DoContentsChange: missing forces are loaded only for the Force
		/// shape, then the whole display is rebuilt.
		/// </summary>
		protected override void DoShapeChange(WpfBaseState state, ref List<CurveInfo> toBeDisplayed)
		{
			//first we down load the force into the objects.

			WpfCurveState wpfState = CastToWpfState(state);
			if (wpfState.newShape == PlotShapes.Force)
			{
				if (wpfState.newContents.Any(x => !x.isForceLoaded))
				{
					foreach (var t in wpfState.newContents.Where(x => !x.isForceLoaded))
					{
						t.LoadForce(wpfState.newParameters.ProjSensitivity.ToNullableDbl(), wpfState.newParameters.ProjSpringConst.ToNullableDbl());
					}
				}
			}
			ResetDisplayedInfo(wpfState, ref toBeDisplayed);
		}

		/// <summary>
		/// The axes stay the same, so only the curves are resampled for the new renderer size.
		/// </summary>
		protected override void DoSizeChange(WpfBaseState state, List<CurveInfo> toBeDisplayed)
		{
			ProcessAllZoomedCurves(state, toBeDisplayed);
		}

		/// <summary>
		/// On a switch to Frequency, the current coordinate systems are saved and replaced by
		/// frequency systems. On a return to Absolute, the saved ones are put back. Either way the
		/// side rulers are cleared and all curves are resampled.
		/// </summary>
		protected override void DoDomainChange(WpfBaseState state, List<CurveInfo> toBeDisplayed)
		{

			SideRulers = new List<RulersInfo>();
			WpfCurveState wpfState = CastToWpfState(state);
			if(wpfState.plotDomain == PlotDomains.Absolute)
			{
				// If nothing was saved yet, newCoordSys is left as it came in the state.
				if (CoordSysBeta_Copy != null)
				{
					if(CoordSysBeta_Copy.Any())
					{
						state.newCoordSys = new List<CoordSysInfo>();
						for (int i = 0; i < CoordSysBeta_Copy.Count; i++)
						{
							state.newCoordSys.Add(CoordSysBeta_Copy[i]);


						}
					}
				}
			}
			else if(wpfState.plotDomain == PlotDomains.Frequency)
			{
			//full plotter's coordinates are dropped 
				CoordSysBeta_Copy = new List<CoordSysInfo>(state.newCoordSys.Count);
				// The copy has to be taken before newCoordSys is replaced, because
				// UpdateFourierCoordSystem reads handles and x units from it.
				for (int i=0; i< state.newCoordSys.Count; i++)
				{
					CoordSysBeta_Copy.Add(state.newCoordSys[i]);
				}

				// Must run before the reassignment below, since it looks up each handle in the
				// coordinate systems that are still current.
				List<BetaPlotRanges> fourierRanges = ComputeFourierRanges(wpfState, toBeDisplayed);
				state.newCoordSys = new List<CoordSysInfo>();
				UpdateFourierCoordSystem(fourierRanges, state.newCoordSys);
				FillCoordSystems(toBeDisplayed, state.newContents, state.newCoordSys);
			}

			ProcessAllZoomedCurves(wpfState, toBeDisplayed);
		}

		/// <summary>
		/// Reassigns the visible curves to coordinate systems before resampling, so a curve that
		/// was just shown or hidden is handled in the same pass.
		/// </summary>
		protected override void DoVisibilityChange(WpfBaseState state, List<CurveInfo> toBeDisplayed)
		{
			FillCoordSystems(toBeDisplayed, state.newContents, state.newCoordSys); // update contents
			ProcessAllZoomedCurves(state, toBeDisplayed);
		}




		/// <summary>
		/// Rebuilds the whole display for the state. It clears the rulers and coordinate systems,
		/// builds one x axis, creates a fresh CurveInfo list (hence the ref), assigns the curves to
		/// coordinate systems and samples them.
		/// </summary>
		private void ResetDisplayedInfo(WpfCurveState state, ref List<CurveInfo> toBeDisplayed)
		{
			// All returns true for an empty content list, so a plotter with no contents shows the
			// full controls.
			bool allForces = state.newContents.All(x => x.isForceCapable);
			CtrlVisibility = allForces ? ControlVisibility.Visible : ControlVisibility.CollapsedForce; //update control visibility
			SideRulers = new List<RulersInfo>();
			state.newCoordSys = new List<CoordSysInfo>();

			List<PlotContent> tempList = state.newContents.Cast<PlotContent>().ToList();
			// Time selects the time x unit; any other shape selects the force x unit.
			string xUnit = state.newShape == PlotShapes.Time ? PlotterStrings.Unit_Time_x : PlotterStrings.Unit_Force_x;
			base.UpdateOneXaxis(tempList, state.newCoordSys, xUnit);

			//Get all static information: name, color, rendering.
			toBeDisplayed = new List<CurveInfo>();
			// Only inputs whose x unit matches the chosen one get a CurveInfo, so curves plotted
			// against the other axis are left out entirely.
			foreach (PlotInput plotinput in state.newContents.SelectMany(x => x.plotInputs.Where(y => y.xUnit == xUnit)))
			{
				InitStaticInfo(toBeDisplayed, plotinput);

			}

			//Check every single plot content inside the list
			base.FillCoordSystems(toBeDisplayed, tempList, state.newCoordSys);
			ProcessAllZoomedCurves(state, toBeDisplayed);
		}

		/// <summary>
		/// Always adds one CurveInfo. Only a CurvePlotInput fills its static fields, so any other
		/// input adds an entry with default values.
		/// </summary>
		protected override void InitStaticInfo(List<CurveInfo> toBeDisplayed, PlotInput plotinput)
		{
			CurveInfo info = new CurveInfo();
			if (plotinput is CurvePlotInput curvePlotInput)
			{
				info.StaticInfo.Handle = curvePlotInput.plotHandle;
				info.StaticInfo.DataName = curvePlotInput.plotHandle;
				info.StaticInfo.RenderingType = curvePlotInput.renderingType;
				info.StaticInfo.RenderingColor = ColorHelpers.HueToBrush(curvePlotInput.hsvColor);
				// A frozen brush can no longer be modified and can be used from threads other than
				// the one that created it.
				info.StaticInfo.RenderingColor.Freeze();
				info.StaticInfo.IsVisible = curvePlotInput.isVisible;
				info.StaticInfo.CalcOption = curvePlotInput.calcOption;
				info.StaticInfo.PlotType = curvePlotInput.plotType;
			}
			toBeDisplayed.Add(info);
		}



		/// <summary>
		/// For each visible handle, finds its coordinate system and its content, subsamples the
		/// data at the renderer's pixel size and passes the result to the switcher for the current
		/// domain. Handles that no coordinate system contains are skipped, and domains other than
		/// Absolute and Frequency draw nothing.
		/// </summary>
		protected override void ProcessAllZoomedCurves(WpfBaseState state, List<CurveInfo> toBeDisplayed)
		{

			WpfCurveState wpfState = CastToWpfState(state);
			List<string> handles = toBeDisplayed.Where(x => x.StaticInfo.IsVisible).Select(a => a.StaticInfo.Handle).ToList();
			foreach (string handle in handles)
			{
				if (state.newCoordSys.Any(x => x.Handles.Contains(handle)))
				{
					// Single throws if a handle sits in more than one coordinate system or in more
					// than one content's inputs.
					CoordSysInfo coordsysinfo = state.newCoordSys.Single(x => x.Handles.Contains(handle));
					//depending on the domain, call a different function.
					var curve = wpfState.newContents.Single(x => x.plotInputs.Select(y => y.plotHandle).Contains(handle));
					if (wpfState.plotDomain == PlotDomains.Absolute)
					{
						// The renderer width and height are truncated to whole pixels by the uint
						// casts; a width of 640.7 samples for 640.
						BetaResult sampled = (BetaResult)curve.SubSampleData((uint)plotRendererSize.Width, (uint)plotRendererSize.Height, coordsysinfo, handle);//we convert it in beta, thus we cast
						PlotSwitcher(wpfState.compactMode, toBeDisplayed.Single(x => x.StaticInfo.Handle == handle), sampled);
					}
					else if (wpfState.plotDomain == PlotDomains.Frequency)
					{

						BetaResult sampled = curve.SubSampleFourierData((uint)plotRendererSize.Width, (uint)plotRendererSize.Height, coordsysinfo, handle);
						FourierPlotSwitcher(toBeDisplayed.Single(x => x.StaticInfo.Handle == handle), sampled);
					}
				}
			}
		}
		/// <summary>
		/// The is pattern returns the same object, so changes made through the result, such as
		/// assigning newCoordSys, show up in the caller's state.
		/// </summary>
		WpfCurveState CastToWpfState(WpfBaseState state)
		{
			if (state is WpfCurveState wpfState) return wpfState;
			else throw new ArgumentException("Cast failed; state wasn't WpfState", "state");
		}


		/// <summary>
		/// Unlike ProcessAllZoomedCurves, this takes every displayed handle, hidden ones included,
		/// so hidden curves still widen the frequency ranges.
		/// </summary>
		private List<BetaPlotRanges> ComputeFourierRanges(WpfCurveState state, List<CurveInfo> toBeDisplayed)
		{
			List<BetaPlotRanges> betaRanges = new List<BetaPlotRanges>();
			foreach (string handle in toBeDisplayed.Select(a => a.StaticInfo.Handle))
			{
				if (state.newCoordSys.Any(x => x.Handles.Contains(handle)))
				{
					CoordSysInfo coordsysinfo = state.newCoordSys.Single(x => x.Handles.Contains(handle));
					var curve = state.newContents.Single(x => x.plotInputs.Select(y => y.plotHandle).Contains(handle));
					betaRanges.AddRange(curve.ComputeFourier((uint)plotRendererSize.Width, (uint)plotRendererSize.Height, coordsysinfo, handle, coordsysinfo.GraphUnitX, coordsysinfo.GraphUnitY));


				}
			}

			return betaRanges;
		}
		#region curveStuff
		/// <summary>
		/// Builds a new package for the curve and assigns it at the end. Force types draw a forward
		/// and a backward phase; time types draw every phase; Sensitivity draws only its first
		/// curve. A phase is drawn only when it has more than five points.
		/// </summary>
		protected override void PlotSwitcher(bool compactmode, CurveInfo curveinfo, BetaResult result)
		{
			curveinfo.DynamicInfo.PlotPackage = new PlotPackage(); //empty it first.
			PlotPackage packageToFill = new PlotPackage();
			if (curveinfo.StaticInfo.PlotType == PlotTypes.ForceRaw)
			{
				// Single throws if the forward phase is missing or appears twice; the same applies
				// to each phase lookup below.
				if (result.sharpSubSampledCurves.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).xValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Fwd), PhaseComponent.xValues | PhaseComponent.yValues);
					// Forward phases get the type's hue brightened by 20 and backward phases
					// darkened by 20, so the two directions can be told apart.
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Raw, 20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Fwd, false);
				}
				if (result.sharpSubSampledCurves.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).xValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Bwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Raw, -20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Bwd, false);
				}
			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.ForceRoll)
			{
				if (result.sharpSubSampledCurves.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).xValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Fwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Roll, 20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Fwd, false);
				}
				if (result.sharpSubSampledCurves.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).xValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Bwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Roll, -20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Bwd, false);
				}

			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.ForceReal)
			{

				if (result.sharpSubSampledCurves.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).xValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Fwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Real, 20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Fwd, false);
				}
				if (result.sharpSubSampledCurves.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).xValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Bwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Real, -20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Bwd, true);
				}


				// Offsets are written only when both are present; otherwise the earlier value is
				// kept.
				if (result.sharpSubSampledCurves.SubSampOffsetF != null && result.sharpSubSampledCurves.SubSampOffsetB != null)
				{
					curveinfo.DynamicInfo.Offsets = new List<int>() { result.sharpSubSampledCurves.SubSampOffsetF.Value, result.sharpSubSampledCurves.SubSampOffsetB.Value };
				}
				if (!compactmode)
				{
					curveinfo.DynamicInfo.DisplayedPoints = new List<PointPacket>(result.sharpPoints.Count);
					for (int i = 0; i < result.sharpPoints.Count; i++)
					{
						// Point i gets hue 20 + (int)(i^1.2 * 20): i = 0 gives 20, i = 1 gives 40,
						// and i = 2 gives 20 + 45 = 65, with saturation 80 and value 100.
						curveinfo.DynamicInfo.DisplayedPoints.Add(new PointPacket(result.sharpPoints[i], CharGenerator(i), ColorHelpers.HueToByte(new HSVColor(20 + (int)(Math.Pow(i, 1.2) * 20), 80, 100))));
					}
				}
				if (result.sharpSubSampledCurves.SubSampDebug != null)
				{
					int count = 0;
					foreach (var x in result.sharpSubSampledCurves.SubSampDebug)
					{
						var curvebits = DrawPhase(x, PhaseComponent.xValues | PhaseComponent.yValues);
						// Arguments are evaluated left to right, so the colour uses count before
						// it is incremented. The first debug curve gets shifts of -30 and -15 and
						// the name index 1; the second gets 0 and 0 and index 2.
						packageToFill.AddCurveToRendering(curvebits, ColorHelpers.ChangeHueSat(CurvePlotterColors.Hue_TimeZ, (count - 1) * 30, (count - 1) * 15), curveinfo.StaticInfo.RenderingType, NameGenerator(x.phaseName, ++count), false);
					}
				}
			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.Sensitivity)
			{
				if (result.sharpSubSampledCurves.SubSampSens.Count > 0)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledCurves.SubSampSens.First(), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.HueToByte(CurvePlotterColors.Hue_Sens), curveinfo.StaticInfo.RenderingType, TagDefinitions.Refinement_SensFit, false);
				}
			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.TimeZ)
			{
				// The count rises only for drawn phases, so the first phase with enough points
				// gets a saturation shift of -15 and the name index 1, even when a shorter phase
				// comes before it.
				int count = 0;
				foreach (var x in result.sharpSubSampledCurves.SubSampTimeZ)
				{
					if (x.tValues.Count > 5)
					{
						var drawnPhase = DrawPhase(x, PhaseComponent.tValues | PhaseComponent.xValues);
						packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeSat(CurvePlotterColors.Hue_TimeZ, (count - 1) * 15), curveinfo.StaticInfo.RenderingType, NameGenerator(x.phaseName, ++count), false);
					}
				}
			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.TimeV)
			{
				int count = 0;
				foreach (var x in result.sharpSubSampledCurves.SubSampTimeV)
				{
					if (x.tValues.Count > 5)
					{
						var drawnPhase = DrawPhase(x, PhaseComponent.tValues | PhaseComponent.yValues);
						packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeSat(CurvePlotterColors.Hue_TimeV, (count - 1) * 15), curveinfo.StaticInfo.RenderingType, NameGenerator(x.phaseName, ++count), false);
					}
				}
			}

			curveinfo.DynamicInfo.PlotPackage = packageToFill;

		}


		/// <summary>
		/// Works like PlotSwitcher for the Fourier results, but it also resets the static rendering
		/// colour to the type's base colour. Offsets, points and debug curves are not set, and
		/// Sensitivity gets an empty package.
		/// </summary>
		private void FourierPlotSwitcher(CurveInfo curveinfo, BetaResult result)
		{
			curveinfo.DynamicInfo.PlotPackage = new PlotPackage(); //empty it first.
			PlotPackage packageToFill = new PlotPackage();
			if (curveinfo.StaticInfo.PlotType == PlotTypes.ForceRaw)
			{

				curveinfo.StaticInfo.RenderingColor = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Raw);

				// The more-than-five test counts t values, while the curve is drawn from its x and
				// y components.
				if (result.sharpSubSampledFourier.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).tValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledFourier.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Fwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Raw, 20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Fwd, false);
				}
				if (result.sharpSubSampledFourier.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).tValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledFourier.SubSampRaw.Single(x => x.phaseName == TagDefinitions.Phase_Bwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Raw, -20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Bwd, false);
				}
			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.ForceRoll)
			{
				curveinfo.StaticInfo.RenderingColor = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Roll);

				if (result.sharpSubSampledFourier.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).tValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledFourier.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Fwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Roll, 20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Fwd, false);
				}
				if (result.sharpSubSampledFourier.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).tValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledFourier.SubSampRoll.Single(x => x.phaseName == TagDefinitions.Phase_Bwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Roll, -20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Bwd, false);
				}

			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.ForceReal)
			{
				curveinfo.StaticInfo.RenderingColor = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Real);

				if (result.sharpSubSampledFourier.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).tValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledFourier.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Fwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Real, 20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Fwd, false);
				}
				if (result.sharpSubSampledFourier.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).tValues.Count > 5)
				{
					var drawnPhase = DrawPhase(result.sharpSubSampledFourier.SubSampReal.Single(x => x.phaseName == TagDefinitions.Phase_Bwd), PhaseComponent.xValues | PhaseComponent.yValues);
					packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeBright(CurvePlotterColors.Hue_Real, -20), curveinfo.StaticInfo.RenderingType, TagDefinitions.Phase_Bwd, true);
				}

			}

			else if (curveinfo.StaticInfo.PlotType == PlotTypes.TimeZ)
			{
				curveinfo.StaticInfo.RenderingColor = CurvePlotterColors.Base_TimeZ;
				int count = 0;
				foreach (var x in result.sharpSubSampledFourier.SubSampTimeZ)
				{
					if (x.tValues.Count > 5)
					{
						var drawnPhase = DrawPhase(x, PhaseComponent.tValues | PhaseComponent.xValues);
						packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeSat(CurvePlotterColors.Hue_TimeZ, (count - 1) * 15), curveinfo.StaticInfo.RenderingType, NameGenerator(x.phaseName, ++count), false);
					}
				}
			}
			else if (curveinfo.StaticInfo.PlotType == PlotTypes.TimeV)
			{
				curveinfo.StaticInfo.RenderingColor = CurvePlotterColors.Base_TimeV;
				int count = 0;
				foreach (var x in result.sharpSubSampledFourier.SubSampTimeV)
				{
					if (x.tValues.Count > 5)
					{
						var drawnPhase = DrawPhase(x, PhaseComponent.tValues | PhaseComponent.yValues);
						packageToFill.AddCurveToRendering(drawnPhase, ColorHelpers.ChangeSat(CurvePlotterColors.Hue_TimeV, (count - 1) * 15), curveinfo.StaticInfo.RenderingType, NameGenerator(x.phaseName, ++count), false);
					}
				}
			}
			curveinfo.DynamicInfo.PlotPackage = packageToFill;// it can be loaded into the screen right away
		}


		/// <summary>
		/// Builds one frequency coordinate system for each distinct y unit. All of them share the
		/// widened x range, and they alternate between the left and right sides.
		/// </summary>
		private void UpdateFourierCoordSystem(List<BetaPlotRanges> ranges, IList<CoordSysInfo> coordsysinfo)
		{
			
			// Min and Max over nullable doubles skip nulls and return null for an empty or
			// all-null sequence, which leads to the early return.
			double? xMinimum = ranges.Select(x => x.PlotXmin).Min();
			double? xMaximum = ranges.Select(x => x.PlotXmax).Max();
			if (xMinimum == null || xMaximum == null)
				return;

			// The max is widened using the already lowered min, so the margins are not symmetric.
			// Range 0..100: min becomes -5, then max becomes 100 + 0.05 * 105 = 105.25. The same
			// applies to y below. Without non-null x bounds, no coordinate system is added.
			xMinimum -= 0.05 * (xMaximum.Value - xMinimum.Value);
			xMaximum += 0.05 * (xMaximum.Value - xMinimum.Value); //widen bounds a little bit.

			foreach (string yunit in ranges.Select(x => x.yUnit).Distinct())
			{
				var handles = CoordSysBeta_Copy.Where(x => x.GraphUnitY == yunit).SelectMany(x => x.Handles).ToList();
				// Single throws unless exactly one saved coordinate system has this y unit.
				string xunit = CoordSysBeta_Copy.Where(x => x.GraphUnitY == yunit).Select(x => x.GraphUnitX).Single();
				double? ymin = ranges.Where(b => b.yUnit == yunit).Min(b => b.PlotYmin);
				double? ymax = ranges.Where(b => b.yUnit == yunit).Max(b => b.PlotYmax);
				ymin -= 0.05 * (ymax.Value - ymin.Value);
				ymax += 0.05 * (ymax.Value - ymin.Value);
				BetaPlotRanges thisRange = new BetaPlotRanges(xMinimum, xMaximum, ymin, ymax, xunit, yunit);
				// Sides alternate by how many systems are already in the list: the first goes
				// left, the second right, the third left again.
				GraphSide sideAssign = coordsysinfo.Count % 2 == 0 ? GraphSide.Left : GraphSide.Right;
				// The axis itself is labelled in Hz, while the saved x unit goes into the range
				// and into the key built from the x and y units.
				coordsysinfo.Add(new CoordSysInfo(PlotterStrings.Unit_Hz, yunit, thisRange, thisRange, handles,xunit+yunit, sideAssign, System.Windows.Media.Brushes.Silver));

			}


		}





		#endregion



	}
}
