/*
 * A user control whose ErrorProvider dependency property holds an IErrorProvider, so the provider
 * can be supplied by binding or styling.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// Interaction logic for ErrorPresenter.xaml
	/// </summary>
	public partial class ErrorPresenter : UserControl
	{
		/// <summary>
		/// Registered without metadata, so the default is null and no change callback runs.
		/// </summary>
		public static readonly DependencyProperty ErrorProviderProperty = 
			DependencyProperty.Register("ErrorProvider", typeof(IErrorProvider), typeof(ErrorPresenter));

		public IErrorProvider ErrorProvider
		{
			get { return (IErrorProvider)GetValue(ErrorProviderProperty); }
			set { SetValue(ErrorProviderProperty, value); }
		}

		public ErrorPresenter()
		{
			InitializeComponent();
		}
	}
}
