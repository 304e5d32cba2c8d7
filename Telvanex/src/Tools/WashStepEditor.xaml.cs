using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools
{
	/// <summary>
	/// Interaction logic for WashStepEditor.xaml
	/// </summary>
	public partial class WashStepEditor : UserControl
	{
		public WashStepEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// This plain property has no change notification, so bindings do not see a reassigned
		/// Config.
		/// </summary>
		public WashToolVM.WashStep Config { get; set; }
	}
}
