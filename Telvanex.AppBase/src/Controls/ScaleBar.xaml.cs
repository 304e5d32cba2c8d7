/*
 * A bordered scale bar that sizes itself during layout from MicrometersPerPixel. MeasureOverride
 * picks a round length that fits the available width, shows it as MaxValueText, derives
 * MinValueText from it, and returns the bar's pixel width plus padding and border.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// Interaction logic for ScaleBar.xaml
	/// </summary>
	public partial class ScaleBar : Border, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// AffectsMeasure makes each new scale rerun MeasureOverride; the default of 0 collapses
		/// the bar.
		/// </summary>
		public static readonly DependencyProperty MicrometersPerPixelProperty = DependencyProperty.Register("MicrometersPerPixel", typeof(double), typeof(ScaleBar), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

		public double MicrometersPerPixel
		{
			get { return (double) GetValue(MicrometersPerPixelProperty); }
			set { SetValue(MicrometersPerPixelProperty, value); }
		}

		private string maxValueText;
		public string MaxValueText
		{
			get { return this.maxValueText; }
			set
			{
				if (Equals(this.maxValueText, value)) return;

				this.maxValueText = value;
				NotifyPropertyChanged();
			}
		}
		private string minValueText;
		public string MinValueText
		{
			get { return this.minValueText; }
			set
			{
				if (Equals(this.minValueText, value)) return;

				this.minValueText = value;
				NotifyPropertyChanged();
			}
		}


		public ScaleBar()
		{
			InitializeComponent();
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// Zero means no scale is known; returning here also keeps the division below from
			// dividing by zero.
			if (this.MicrometersPerPixel == 0.0)
				return new Size(0, 0);

			var pixelWidth = constraint.Width;
			// The width is infinite when the parent measures without a width limit.
			if(double.IsInfinity(pixelWidth))
			{
				// use the screen width instead
				pixelWidth = SystemParameters.PrimaryScreenWidth;
			}

			double barWidthInMicrometers = pixelWidth * MicrometersPerPixel;
			// Takes the largest power of ten not above the bar length and halves it if it is more
			// than half the bar. For 300 px at 2 µm/px, 600 µm gives 100 µm (50 px); 1200 µm gives
			// 1000, halved to 500 µm (250 px).
			double scaleInMicrometers = Math.Pow(10.0, Math.Floor(Math.Log10(barWidthInMicrometers)));
			if (scaleInMicrometers > barWidthInMicrometers / 2.0)
			{
				scaleInMicrometers /= 2.0;
			}
			else if (scaleInMicrometers < barWidthInMicrometers / 10.0)
			{
				scaleInMicrometers *= 5.0;
			}
			double pixelWidthOfScaleBar = scaleInMicrometers / MicrometersPerPixel;

			this.MaxValueText = Length.FromMicrometer(scaleInMicrometers).ToUnitString();
			// Every run of digits and dots becomes 0, so the minimum label keeps the maximum
			// label's unit text.
			this.MinValueText = Regex.Replace(this.MaxValueText, @"[\d.]+", "0");

			var padWidth = base.Padding.Left + base.Padding.Right + base.BorderThickness.Left + base.BorderThickness.Right;
			var totalWidth = pixelWidthOfScaleBar + padWidth;
			// The child is measured at the bar's own width, and that width is returned rather than
			// the child's desired width.
			var baseSize = base.MeasureOverride(new Size(totalWidth, constraint.Height));

			return new Size(totalWidth, baseSize.Height);
		}

		private void NotifyPropertyChanged([CallerMemberName] string name = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
