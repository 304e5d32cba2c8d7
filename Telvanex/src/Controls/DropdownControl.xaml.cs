/*
 * A user control that exposes a ComboBoxStyle dependency property, so a style for its inner combo
 * box can be set or bound from outside.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für DropdownControl.xaml
    /// </summary>
    public partial class DropdownControl : UserControl
    {
        public Style ComboBoxStyle
        {
            get { return (Style)GetValue(ComboBoxStyleProperty); }
            set { SetValue(ComboBoxStyleProperty, value); }
        }
        
        /// <summary>
        /// Registered with a null default, so the property reads null until a style is assigned.
        /// </summary>
        public static readonly DependencyProperty ComboBoxStyleProperty =
            DependencyProperty.Register("ComboBoxStyle", typeof(Style), typeof(DropdownControl), new PropertyMetadata(null));

        public DropdownControl()
        {
            InitializeComponent();
        }
    }
}
