/*
 * A content control that moves itself with a render translation when its thumb is dragged. On the
 * first drag, if the control sits in a panel and MovePanel is set, it is taken out of that parent
 * and added to MovePanel, so it can then be dragged across that panel. Later drags only add the
 * new deltas to the same translation.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace Telvanex.Controls
{
    public partial class DraggableContainer : ContentControl
    {
        #region Properties

        public static readonly DependencyProperty MovePanelProperty = DependencyProperty.Register("MovePanel",
                                                                                                  typeof (Panel),
                                                                                                  typeof (
                                                                                                      DraggableContainer));

        public DraggableContainer()
        {
            this.InitializeComponent();
        }

        public Panel MovePanel
        {
            get { return (Panel) GetValue(MovePanelProperty); }
            set { SetValue(MovePanelProperty, value); }
        }

        #endregion

        private void SurfaceThumb_DragDelta(object sender,
                                            DragDeltaEventArgs e)
        {
            // Any other RenderTransform, such as a scale, fails this cast and is replaced below,
            // losing its effect.
            var transform = RenderTransform as TranslateTransform;
            if (transform == null)
            {
                transform = new TranslateTransform();
                this.RenderTransform = transform;

                var panel = Parent as Panel;
                if (panel != null && MovePanel != null)
                {
                    panel.Children.Remove(this);
                    this.MovePanel.Children.Add(this);
                }
                transform.X += e.HorizontalChange;
                transform.Y += e.VerticalChange;
            }
            else
            {
                transform.X += e.HorizontalChange;
                transform.Y += e.VerticalChange;
            }
            // Marking the drag handled keeps it from bubbling to enclosing thumbs or handlers.
            e.Handled = true;
        }
    }
}
