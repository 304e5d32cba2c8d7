using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telvanex.Base.Controls
{
    /// <summary>
    /// The banner shown over the main window: the banner image (a click opens the landing page)
    /// and a close button. It starts loading the image once it is shown.
    /// </summary>
    public class BannerBox : UserControl
    {
        private readonly BannerBoxVM viewModel;

        /// <summary>
        /// Raised when the box should go away because its image did not load in time.
        /// </summary>
        public event EventHandler Disappeared;

        public BannerBox(BannerBoxVM viewModel)
        {
            this.viewModel = viewModel;

            var view = new BannerView();
            view.SetBinding(BannerView.ImageSourceProperty, new Binding(nameof(BannerBoxVM.ImageSource)) { Source = viewModel });
            view.SetBinding(BannerView.TargetUriProperty, new Binding(nameof(BannerBoxVM.LandingpageUri)) { Source = viewModel });
            var closeButton = new Button
            {
                Content = "\u2715",
                Command = viewModel.CmdCloseBox,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            Content = new Grid { Children = { view, closeButton } };

            Loaded += (_, _) => viewModel.InitializeImageSource();
        }

        /// <summary>
        /// Called once the banner's time to appear is over: a banner whose image has not loaded
        /// by then disappears.
        /// </summary>
        public void OnTimerElapsed()
        {
            if (!viewModel.ImageLoaded)
            {
                Disappeared?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
