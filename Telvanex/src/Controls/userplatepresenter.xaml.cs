/*
 * Draws the UserPlate taken from the grid's DataContext onto a canvas by passing a renderer
 * visitor to UserPlate.Accept, and redraws it when DisplayMode changes once a plate is known. In
 * TipAccessibleArea mode an overlay renderer is used instead. After a normal render, each shape
 * gets a tooltip naming its grid cell, with a row label from PlateUtils.GetNameFromNumber followed
 * by a column number, both worked out from the distinct canvas Left and Top positions of the
 * shapes.
 */
namespace Telvanex.Controls
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Shapes;

	using Telvanex.Base.Plates;
	using Telvanex.Base.Utils;

	using log4net;

	using Path = System.IO.Path;
	using Point = System.Windows.Point;
	using Shape = System.Windows.Shapes.Shape;
	using Size = System.Windows.Size;
	using Brushes = System.Windows.Media.Brushes;
	using Telvanex.Shared.Units;

    /// <summary>
	/// Interaktionslogik für UserPlatePresenter.xaml
	/// </summary>
	public partial class UserPlatePresenter
	{
		/// <summary>
		/// Attached Dependency Property für die Auswahl einer Shape
		/// </summary>
		public static readonly DependencyProperty IsShapeSelectedProperty =
			DependencyProperty.RegisterAttached(
				"IsShapeSelected",
				typeof(bool),
				typeof(UserPlatePresenter),
				new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits)
			);

		/// <summary>
		/// Defaults to NonInteractive. Every change runs OnDisplayModeChanged.
		/// </summary>
		public static readonly DependencyProperty DisplayModeProperty =
			DependencyProperty.Register(
				nameof(DisplayMode),
				typeof(PlateDisplayMode),
				typeof(UserPlatePresenter),
				new PropertyMetadata(PlateDisplayMode.NonInteractive, OnDisplayModeChanged)
			);

		public static readonly DependencyProperty WellBrushProperty =
			DependencyProperty.Register(nameof(WellBrush), typeof(Brush), typeof(UserPlatePresenter));

		public static readonly DependencyProperty PlateBrushProperty =
			DependencyProperty.Register(nameof(PlateBrush), typeof(Brush), typeof(UserPlatePresenter));

		public static readonly DependencyProperty SelectedWellBrushProperty =
			DependencyProperty.Register(nameof(SelectedWellBrush), typeof(Brush), typeof(UserPlatePresenter));

		public static readonly DependencyProperty PlateBorderBrushProperty =
			DependencyProperty.Register(nameof(PlateBorderBrush), typeof(Brush), typeof(UserPlatePresenter));

		/// <summary>
		/// Holt den Wert der IsShapeSelected Eigenschaft
		/// </summary>
		public static bool GetIsShapeSelected(DependencyObject obj) => (bool) obj.GetValue(IsShapeSelectedProperty);

		/// <summary>
		/// Setzt den Wert der IsShapeSelected Eigenschaft
		/// </summary>
		public static void SetIsShapeSelected(DependencyObject obj, bool value) => obj.SetValue(IsShapeSelectedProperty, value);

		/// <summary>
		/// Redraws only once a plate has arrived through DataContext. Before that the new mode is
		/// just stored, and the next render reads it.
		/// </summary>
		private static void OnDisplayModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var presenter = (UserPlatePresenter)d;
			if (presenter.UserPlate != null)
			{
				presenter.RenderPlate();
			}
		}

		/// <summary>
		/// Anzeigemodus für die Plate
		/// </summary>
		public PlateDisplayMode DisplayMode
		{
			get => (PlateDisplayMode) this.GetValue(DisplayModeProperty);
			set => this.SetValue(DisplayModeProperty, value);
		}

		/// <summary>
		/// Pinsel für die Wells
		/// </summary>
		public Brush WellBrush
		{
			get => (Brush) this.GetValue(WellBrushProperty);
			set => this.SetValue(WellBrushProperty, value);
		}

		/// <summary>
		/// Pinsel für die Plate
		/// </summary>
		public Brush PlateBrush
		{
			get => (Brush) this.GetValue(PlateBrushProperty);
			set => this.SetValue(PlateBrushProperty, value);
		}

		/// <summary>
		/// Pinsel für die Wells beim auswählen
		/// </summary>
		public Brush SelectedWellBrush
		{
			get => (Brush) this.GetValue(SelectedWellBrushProperty);
			set => this.SetValue(SelectedWellBrushProperty, value);
		}

		/// <summary>
		/// Pinsel für den Rand der Plate
		/// </summary>
		public Brush PlateBorderBrush
		{
			get => (Brush) this.GetValue(PlateBorderBrushProperty);
			set => this.SetValue(PlateBorderBrushProperty, value);
		}

		/// <summary>
		/// Set only from the grid's DataContext. It is null until a UserPlate arrives.
		/// </summary>
		private UserPlate UserPlate { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UserPlatePresenter"/> class.
		/// </summary>
		public UserPlatePresenter() => this.InitializeComponent();

		/// <summary>
		/// A DataContext that is not a UserPlate sets UserPlate to null and returns, leaving the
		/// old drawing on the canvas.
		/// </summary>
		private void Grid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			UserPlate = e.NewValue as UserPlate;
			if (UserPlate == null)
			{
				return;
			}

			this.RenderPlate();
		}

		public static void SetHitTestableShapes(PosRange2D range)
		{
		}

		private void RenderPlate()
		{
			// Clearing first means the visitor draws onto an empty Children collection. The naming
			// pass then sees only the shapes from this render.
			this.canvas.Children.Clear();
			if (DisplayMode == PlateDisplayMode.TipAccessibleArea)
			{
				// Returns before GenerateNamesForShapes, so overlay shapes get no tooltips.
				UserPlate.Accept(new OverlayPlateRendererVisitor(this.canvas));
				return;
			}

			this.UserPlate.Accept(new PlateRendererVisitor(this.canvas));
			this.GenerateNamesForShapes();
		}

		/// <summary>
		/// Von der UserPlate die Grid Points ausrechnen
		/// </summary>
		private void GenerateNamesForShapes()
		{
			var pointsInX = new List<double>();
			var pointsInY = new List<double>();
			var pointCountInX = new List<string>();
			var pointCountInY = new List<string>();

			foreach (UIElement element in this.canvas.Children)
			{
				// Every child is cast to Shape. A shape whose width and height exactly equal the
				// plate size in millimeters is skipped, so it adds no grid position and gets no
				// tooltip.
				if (((Shape)element).Width == this.UserPlate?.Size.X.ToMillimeter()
				    && ((Shape)element).Height == this.UserPlate?.Size.Y.ToMillimeter())
				{
					continue;
				}

				double x = Canvas.GetLeft(element);
				double y = Canvas.GetTop(element);

				if (!pointsInX.Contains(x))
				{
					pointsInX.Add(x);
				}

				if (!pointsInY.Contains(y))
				{
					pointsInY.Add(y);
				}

				// The label lists grow in step with the lists of distinct positions. So label i
				// belongs to the i-th new value seen. For example, Lefts 10, 20, 10 give the
				// labels "1" and "2".
				if (pointsInX.Count != pointCountInX.Count)
				{
					pointCountInX.Add(pointsInX.Count.ToString());
				}

				if (pointsInY.Count != pointCountInY.Count)
				{
					pointCountInY.Add(PlateUtils.GetNameFromNumber(pointsInY.Count));
				}
			}

			///Sortieren
			pointsInX.Sort();
			// Only the positions are sorted, not the labels. Labels are therefore matched by rank:
			// the smallest Left gets "1", and the smallest Top gets GetNameFromNumber(1).
			pointsInY.Sort();

			foreach (UIElement element in this.canvas.Children)
			{
				if (((Shape)element).Width == this.UserPlate?.Size.X.ToMillimeter()
				    && ((Shape)element).Height == this.UserPlate?.Size.Y.ToMillimeter())
				{
					continue;
				}
				// IndexOf relies on exact double equality, which holds because both passes read
				// the same Canvas.GetLeft and GetTop values. For example, a shape with the second
				// smallest Top and the third smallest Left gets the tooltip GetNameFromNumber(2)
				// followed by "3".
				var x = pointsInX.IndexOf(Canvas.GetLeft(element));
				var y = pointsInY.IndexOf(Canvas.GetTop(element));
					((Shape)element).ToolTip = pointCountInY[y] + pointCountInX[x];
			}
		}
	}
}
