/*
 * Shows a horizontal and a vertical scan as two ScottPlot scatter plots of Z against X and Y, in
 * micrometres. The view subscribes to MappingVM events to redraw or clear a plot, or to move a
 * vertical marker line. A crosshair follows the mouse, and on release its X is passed back through
 * SetSelectedValuesX/Y. The crosshair and marker fields are re-pointed whenever a plot is cleared,
 * and posX/posY keep the marker position across clears. Picking a stored MapResult in the combo
 * box redraws it and selects its start position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Telvanex.Actions.Print3D;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;

namespace Telvanex.Tools
{
	/// <summary>
	/// Interaction logic for MappingView.xaml
	/// </summary>
	public partial class MappingView : UserControl
	{
		log4net.ILog logger;

		private ScottPlot.Plottables.Crosshair CrosshairX;
		private ScottPlot.Plottables.Crosshair CrosshairY;

		private ScottPlot.Plottables.VerticalLine VerticalLineX;
		private ScottPlot.Plottables.VerticalLine VerticalLineY;

		private MappingVM MappingVM { get; set; }

		public MappingView(MappingVM mappingVM)
		{
			InitializeComponent();

			logger = LogFactory.GetLogger(typeof(MappingView));

			MappingVM = mappingVM;
			this.DataContext = MappingVM;

			MappingVM.DrawPlotX += DrawPlotX;
			MappingVM.DrawPlotY += DrawPlotY;

			MappingVM.ClearPlotX += ClearPlotX;
			MappingVM.ClearPlotY += ClearPlotY;

			MappingVM.SelectionChangedX += DrawCrosshairX;
			MappingVM.SelectionChangedY += DrawCrosshairY;

			//Prepare Plots
			double[] dataX = new double[] { };
			double[] dataY = new double[] { };
			// An empty scatter gives each plot its axes and labels before any map data arrives.
			WpfPlot1.Plot.Add.Scatter(dataX, dataY);
			WpfPlot1.Plot.XLabel("X [μm]");
			WpfPlot1.Plot.YLabel("Z [μm]");
			WpfPlot1.Plot.Title("Horizontal");
			WpfPlot2.Plot.Add.Scatter(dataX, dataY);
			WpfPlot2.Plot.XLabel("Y [μm]");
			WpfPlot2.Plot.YLabel("Z [μm]");
			WpfPlot2.Plot.Title("Vertical");

			// posX and posY are still at their default of 0 here, so both marker lines start at 0.
			VerticalLineX = WpfPlot1.Plot.Add.VerticalLine(posX);
			VerticalLineX.LineWidth = 2;

			VerticalLineY = WpfPlot2.Plot.Add.VerticalLine(posY);
			VerticalLineY.LineWidth = 2;


			// The crosshairs start at the origin and are moved by the mouse-move handlers below.
			CrosshairX = WpfPlot1.Plot.Add.Crosshair(0, 0);
			CrosshairY = WpfPlot2.Plot.Add.Crosshair(0, 0);


			WpfPlot1.MouseUp += WpfPlot1_MouseUp;
			WpfPlot1.MouseMove += DisplayScaling_MouseMove;

			WpfPlot2.MouseUp += WpfPlot2_MouseUp;
			WpfPlot2.MouseMove += DisplayScaling2_MouseMove;

			WpfPlot1.PreviewMouseDoubleClick += WpfPlot1_PreviewMouseDoubleClick;
			WpfPlot2.PreviewMouseDoubleClick += WpfPlot2_PreviewMouseDoubleClick;

			WpfPlot1.Refresh();
			WpfPlot2.Refresh();

		}

		private void WpfPlot1_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Marking the double-click as handled in the preview phase keeps it from reaching the
			// plot control's own handling.
			e.Handled = true;
		}
		private void WpfPlot2_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
		}

		private void ClearPlotX()
		{
			// Clear removes every plottable, including the crosshair and marker line. Both are
			// added again and the fields re-pointed, or later mouse moves and selections would
			// update objects that are no longer on the plot.
			WpfPlot1.Plot.Clear();
			CrosshairX = WpfPlot1.Plot.Add.Crosshair(0,0);
			VerticalLineX = WpfPlot1.Plot.Add.VerticalLine(posX);
			WpfPlot1.Plot.Axes.AutoScale();
			WpfPlot1.Refresh();
		}
		private void ClearPlotY()
		{

			WpfPlot2.Plot.Clear();
			CrosshairY = WpfPlot2.Plot.Add.Crosshair(0,0);
			VerticalLineY = WpfPlot2.Plot.Add.VerticalLine(posY);
			WpfPlot2.Plot.Axes.AutoScale();
			WpfPlot2.Refresh();
		}

		double posX;

		double posY;
		/// <summary>
		/// Draws the Crosshair for the moment the needle is touching the surface of the Sample.
		/// </summary>
		/// <param name="position">The posistions in μm</param>
		private void DrawCrosshairX(double position)
		{
			// This moves the marker line, not the mouse crosshair, and stores the position so
			// ClearPlotX can restore the line after a clear.
			posX = position;
			VerticalLineX.X = position;
			WpfPlot1.Refresh();
		}

		private void DrawCrosshairY(double position)
		{
			posY = position;
			VerticalLineY.X = position;
			WpfPlot2.Refresh();
		}

		/// <summary>
		/// Method to draw for the Horizontal Movement
		/// </summary>
		private void DrawPlotX(IList<MoveInstruction> moveInstructions, Vector2D startPos)
		{
			int i = 0;
			double[] arrayX = new double[moveInstructions.Count];
			double[] arrayZ = new double[moveInstructions.Count];
			if (moveInstructions.Count > 0)
			{
				// Z is shifted so the lowest point sits at 0; for example, Z values 105, 103, 104
				// plot as 2, 0, 1.
				double min = moveInstructions.Min(x => x.Z);
				foreach (MoveInstruction pos in moveInstructions)
				{
					arrayX[i] = pos.X;
					arrayZ[i++] = (pos.Z - min);
				}

			}
			else
			{
				// With no instructions, a single point at the start X with Z 0 is plotted instead.
				arrayX = new double[1];
				arrayZ = new double[1];

				arrayX[0] = (startPos.X.ToMicrometer());
				arrayZ[0] = (0);
			}
			

			WpfPlot1.Plot.Clear();
			WpfPlot1.Plot.Add.Scatter(arrayX, arrayZ);
			// The crosshair starts on the middle sample: with 5 instructions that is index 2. With
			// none, Count/2 is 0, which hits the single fallback point.
			CrosshairX = WpfPlot1.Plot.Add.Crosshair(arrayX[(moveInstructions.Count/2)], arrayZ[(moveInstructions.Count/2)]);
			// The marker line goes to the start position, and posX is not updated here.
			VerticalLineX = WpfPlot1.Plot.Add.VerticalLine(startPos.X.ToMicrometer());
			WpfPlot1.Plot.Axes.AutoScale();
			WpfPlot1.Refresh();

		}

		/// <summary>
		/// Method to draw for the Vertical Movement
		/// </summary>
		private void DrawPlotY(IList<MoveInstruction> moveInstructions, Vector2D startPos)
		{
			int i = 0;
			double[] arrayY = new double[moveInstructions.Count];
			double[] arrayZ = new double[moveInstructions.Count];
			if (moveInstructions.Count > 0)
			{
				// Same scheme as DrawPlotX, with Y on the horizontal axis of the second plot.
				double min = moveInstructions.Min(x => x.Z);
				foreach (MoveInstruction pos in moveInstructions)
				{
					arrayY[i] = pos.Y;
					arrayZ[i++] = (pos.Z - min);
				}

			}
			else
			{
				arrayY = new double[1];
				arrayZ = new double[1];

				arrayY[0] = (startPos.Y.ToMicrometer());
				arrayZ[0] = (0);
			}

			WpfPlot2.Plot.Clear();
			WpfPlot2.Plot.Add.Scatter(arrayY, arrayZ);
			CrosshairY = WpfPlot2.Plot.Add.Crosshair(arrayY[(moveInstructions.Count / 2)], arrayZ[(moveInstructions.Count / 2)]);
			VerticalLineY = WpfPlot2.Plot.Add.VerticalLine(startPos.Y.ToMicrometer());
			WpfPlot2.Plot.Axes.AutoScale();
			WpfPlot2.Refresh();
		}

		//When the mouse gets pressed for Horizontal Scan
		private void WpfPlot1_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// On release, the crosshair's X, which already tracks the mouse, becomes the selected
			// horizontal value; its Z is ignored.
			MappingVM.SetSelectedValuesX(CrosshairX.Position.X);
		}


		//The approached position in X and Y for Horizontal Scan
		private void DisplayScaling_MouseMove(object sender, MouseEventArgs e)
		{
			System.Windows.Point mouse = e.GetPosition(WpfPlot1);
			// GetPosition returns device-independent units, and multiplying by DisplayScale
			// converts them to the pixels GetCoordinates expects; for example, at 150% scaling a
			// point at 100 becomes pixel 150.
			Pixel mousepx = new Pixel(mouse.X * WpfPlot1.DisplayScale, mouse.Y * WpfPlot1.DisplayScale);
			Coordinates coordinate = WpfPlot1.Plot.GetCoordinates(mousepx);

			CrosshairX.Position = coordinate;
			WpfPlot1.Refresh();

		}

		//When the mouse gets pressed for Vertical Scan
		private void WpfPlot2_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// The crosshair's X on the vertical plot is a Y position, and it is passed on as the
			// selected Y value.
			MappingVM.SetSelectedValuesY(CrosshairY.Position.X);
		}

		//The approached position in X and Y for Vertical Scan
		private void DisplayScaling2_MouseMove(object sender, MouseEventArgs e)
		{
			System.Windows.Point mouse = e.GetPosition(WpfPlot2);
			Pixel mousepx = new Pixel(mouse.X * WpfPlot2.DisplayScale, mouse.Y * WpfPlot2.DisplayScale);
			Coordinates coordinate = WpfPlot2.Plot.GetCoordinates(mousepx);

			CrosshairY.Position = coordinate;
			WpfPlot2.Refresh();
		}

		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (MappingVM.MappingResults.Count > 0)
			{

				// The first result whose file name equals the selected value is taken; if none
				// matches, nothing changes.
				MapResult beingViewed = MappingVM.MappingResults.FirstOrDefault(x => x.NameOfMapFile == ComboB.SelectedValue.ToString());

				if (beingViewed != null)
				{
					MappingVM.SelectedMapResult = beingViewed.NameOfMapFile;
					// Both stored scans are redrawn, then both markers move to the start position
					// saved with that map, converted to micrometres.
					MappingVM.RedrawOldPlots(beingViewed.HorizontalMapData, beingViewed.VerticalMapData, beingViewed.StartPositionDuringLatesPerformedMap);
					MappingVM.SetSelectedValuesX(beingViewed.StartPositionDuringLatesPerformedMap.X.ToMicrometer());
					MappingVM.SetSelectedValuesY(beingViewed.StartPositionDuringLatesPerformedMap.Y.ToMicrometer());
				}
			}
		}

	}

	/// <summary>
	/// Holds one stored map: its file name, the horizontal and vertical scan instructions, and two
	/// start positions.
	/// </summary>
	public class MapResult
	{

		public string NameOfMapFile;
		public IList<MoveInstruction> HorizontalMapData;
		public IList<MoveInstruction> VerticalMapData;
		public Vector2D StartPoint;
		public Vector2D StartPositionDuringLatesPerformedMap;

		public MapResult()
		{
			// The parameterless constructor only creates empty scan lists and leaves the name and
			// positions unset.
			HorizontalMapData = new List<MoveInstruction>();
			VerticalMapData = new List<MoveInstruction>();
		}

		public MapResult(string nameOfMapFile, IList<MoveInstruction> horizontalMapData, IList<MoveInstruction> verticalMapData, Vector2D startPoint, Vector2D startPositionDuringLatestPerformedMap)
		{
			NameOfMapFile = nameOfMapFile;
			HorizontalMapData = horizontalMapData;
			VerticalMapData = verticalMapData;
			StartPoint = startPoint;
			StartPositionDuringLatesPerformedMap = startPositionDuringLatestPerformedMap;
		}
	}
}
