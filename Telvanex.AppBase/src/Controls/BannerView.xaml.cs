/*
 * User control that shows ImageSource and opens TargetUri on a left click. The control is its own
 * DataContext, so the XAML's bindings resolve against its two dependency properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telvanex.Base.Utils;
using Process = System.Diagnostics.Process;

namespace Telvanex.Base.Controls
{
    /// <summary>
    /// Interaction logic for BannerView.xaml
    /// </summary>
    public partial class BannerView : UserControl
    {
        public BannerView()
        {
            InitializeComponent();
            // Because the DataContext is set here, an inherited DataContext does not reach the
            // inner bindings.
            this.DataContext = this;
        }

        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(BannerView) );
        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public static readonly DependencyProperty TargetUriProperty = DependencyProperty.Register(nameof(TargetUri), typeof(Uri), typeof(BannerView));
        public Uri TargetUri
        {
            get { return (Uri)GetValue(TargetUriProperty); }
            set { SetValue(TargetUriProperty, value); }
        }

        private void Image_Clicked(object sender, MouseButtonEventArgs e )
        {
            if( TargetUri != null && e.ChangedButton == MouseButton.Left)
            {
                // Only a URI that passes NetUtils.IsHttp is opened, by handing its text to
                // explorer.exe.
                if( TargetUri != null && NetUtils.IsHttp(TargetUri) )
                    Process.Start( "explorer.exe", TargetUri.ToString() );
            }
        }
    }
}
