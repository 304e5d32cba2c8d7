/*
 * A navigation arrows user control that takes keyboard focus when it loads, and again whenever it
 * becomes visible or enabled, so keyboard input goes to it.
 */
using Telvanex.Actions;
using Telvanex.Shared.Units;
using Telvanex.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaction logic for NavigationArrows.xaml
    /// </summary>
    public partial class NavigationArrows : UserControl
    {
        public NavigationArrows()
        {
            InitializeComponent();
        }

        private void nav_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this);
        }

        /// <summary>
        /// Focus is taken only on the change to visible; becoming hidden does nothing.
        /// </summary>
        private void nav_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                Keyboard.Focus(this);
        }

        private void nav_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabled)
                Keyboard.Focus(this);
        }
    }
}
