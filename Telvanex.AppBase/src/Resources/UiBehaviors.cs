using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Base.Resources
{
    /// <summary>
    /// Shared handlers for small control behaviours.
    /// </summary>
    public static class UiBehaviors
    {
        /// <summary>
        /// Moves the selection of a closed combo box one item per wheel notch (up selects the
        /// previous item) and stops at the first and last item.
        /// </summary>
        public static void ScrollComboBox(ComboBox comboBox, MouseWheelEventArgs e)
        {
            if (comboBox == null || comboBox.IsDropDownOpen)
                return;

            var index = comboBox.SelectedIndex + (e.Delta > 0 ? -1 : 1);
            if (index >= 0 && index < comboBox.Items.Count)
                comboBox.SelectedIndex = index;
            e.Handled = true;
        }
    }
}
