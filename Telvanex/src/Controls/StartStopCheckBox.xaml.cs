/*
 * A CheckBox built from its markup that adds a bindable IsBusy flag, false by default because it
 * is registered without metadata; this class only stores the flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    public partial class StartStopCheckBox : CheckBox
    {
        public static DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(StartStopCheckBox));

        public StartStopCheckBox()
        {
            InitializeComponent();
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
    }
}
