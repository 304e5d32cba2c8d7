/*
 * A circular overlay whose inner and outer ellipse diameters the user changes with the mouse
 * wheel. Each accepted change raises PropertyChanged so XAML bindings can redraw. A setter ignores
 * values that are zero or less, or not below the larger of the control's actual width and height
 * (plus 5 for the outer one), and keeps the old diameter.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for StageCalibrationXYOverlay.xaml
    /// </summary>
    public partial class StageCalibrationXYOverlay : UserControl, INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        private int ellipseInnerDiameter;
        public int EllipseInnerDiameter
        {
            get
            {
                return ellipseInnerDiameter;
            }
            set
            {
                // Example: in a 640 × 480 control, 639 is accepted, while 640 or 0 is silently
                // ignored.
                if (value < Math.Max(this.ActualWidth, this.ActualHeight) && value > 0)
                {
                    this.ellipseInnerDiameter = value;
                    Notify(nameof(EllipseInnerDiameter));
                }
            }
        }

        private int ellipseOuterDiameter;
        public int EllipseOuterDiameter
        {
            get
            {
                return ellipseOuterDiameter;
            }
            set
            {
                if (value < Math.Max(this.ActualWidth + 5, this.ActualHeight + 5) && value > 0)
                {
                    this.ellipseOuterDiameter = value;
                    Notify(nameof(EllipseOuterDiameter));
                }
            }
        }

        public StageCalibrationXYOverlay(int initialDiameter = 700)
        {
            // The fields are set directly because ActualWidth and ActualHeight are still 0 before
            // layout, so the setters would reject any value.
            this.ellipseInnerDiameter = initialDiameter;
            this.ellipseOuterDiameter = initialDiameter + 2;

            InitializeComponent();

        }

        /// <summary>
        /// An empty name tells WPF listeners that every property may have changed.
        /// </summary>
        private void Notify(string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void scgrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One wheel notch up adds 8 and one notch down subtracts 7, so 700 becomes 708 or 693.
            this.EllipseInnerDiameter = this.EllipseInnerDiameter + (Math.Sign(e.Delta) > 0 ? 8 : -7);
            // The outer diameter follows the inner one even when the inner change was rejected, so
            // the ring stays 2 pixels wide.
            this.EllipseOuterDiameter = this.EllipseInnerDiameter + 2;
            // Marks the event handled so it is not routed on to parent elements.
            e.Handled = true;
        }
    }
}
