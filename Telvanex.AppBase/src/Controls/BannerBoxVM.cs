/*
 * Shows a randomly chosen banner as an adorner over a decorator's content. BeginShowBanner stores
 * the decorator and UI dispatcher, starts a one-shot timer and queues Load on the thread pool.
 * Load fetches the JSON index from ServerUri, picks a non-expired item and runs CreateAdorner on
 * the UI thread. The close command, the BannerBox's Disappeared event and a failed image download
 * each remove the adorner again. A single cancellation source, guarded by a lock, lets Dispose
 * cancel a running fetch, and isDisposed makes the worker stop between its steps.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Telvanex.Base.Commands;
using Telvanex.Base.Utils;
using log4net;
using Telvanex.Shared.Logging;

namespace Telvanex.Base.Controls
{
    /// <summary>
    /// Liest den banner box-index vom Server und ruft die konfigurierte Bannerbox auf
    /// </summary>
    public class BannerBoxVM : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Exists only while the index download runs. It is created in
        /// CreateCancellationTokenSource and cleared in DisposeCancellationTokenSource, both under
        /// lockCancellationTokenSource, so Dispose on another thread can cancel the fetch.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private AdornerDecorator    adornerDecorator;
        private Dispatcher          uiDispatcher;
        
        /// <summary>
        /// Interval of the one-shot timer started in BeginShowBanner; it does not limit how long
        /// the index download may take.
        /// </summary>
        private readonly TimeSpan timeout = TimeSpan.FromSeconds(5.0);
        private readonly BannerBox bannerBox;
        private readonly object lockCancellationTokenSource = new object();

        /// <summary>
        /// Set by BeginShowBanner and cleared only in CreateAdorner. If Load stops early it stays
        /// set, and every later BeginShowBanner call is refused.
        /// </summary>
        private bool                isLoading;
        private bool                isDisposed;
        private Uri                 imageUri;
        private ImageSource         imageSource;
        private Uri                 landingpageUri;
        private bool                imageLoaded;
        private Adorner             bannerBoxAdorner;

        /// <summary>
        /// The logger is fetched from the factory on each access rather than kept in a field.
        /// </summary>
        private ILog Logger { get { return Telvanex.Shared.Logging.LogFactory.GetLogger("BannerBoxVM"); } }
        public event PropertyChangedEventHandler PropertyChanged;

        public Uri ServerUri { get; set; }

        public DelegateCmd CmdCloseBox { get; set; }

        public bool ImageLoaded
        {
            get
            {
                return imageLoaded;
            }
            set
            {
                // Skipping equal values avoids raising PropertyChanged when nothing changed;
                // LandingpageUri and ImageSource use the same check.
                if (object.Equals(value, imageLoaded))
                {
                    return;
                }
                imageLoaded = value;
                OnPropertyChanged();
            }
        }

        public Uri LandingpageUri 
        {
            get
            {
                return landingpageUri;
            }
            set
            {
                if (object.Equals(value, landingpageUri))
                {
                    return;
                }
                landingpageUri = value;
                OnPropertyChanged();
            }
        }

        public ImageSource ImageSource
        {
            get 
            {
                return imageSource;
            }
            set
            {
                if (object.Equals(value, imageSource))
                {
                    return;
                }
                imageSource = value;
                OnPropertyChanged();
            }
        }

        public BannerBoxVM()
        {
            CmdCloseBox = new DelegateCmd(x => 
                {
                    RemoveBBAdorner();
                });

            // The box is created with this view model, and its Disappeared event removes the
            // adorner just as the close command does.
            bannerBox = new BannerBox(this);
            bannerBox.Disappeared += BannerBox_Disappeared;
        }

        public void SetBannerBoxMaxHeight(double maxHeight)
        {
            bannerBox.MaxHeight = maxHeight;
        }

        private void RemoveBBAdorner()
        {
            // Both are null until BeginShowBanner and CreateAdorner have run, so closing before
            // the banner is shown does nothing.
            if (adornerDecorator != null && bannerBoxAdorner != null)
            {
                adornerDecorator.AdornerLayer.Remove(bannerBoxAdorner);
            }
        }

        internal void InitializeImageSource()
        {
            // Builds the bitmap from imageUri, which Load stores before CreateAdorner runs.
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = imageUri;
            Logger.Debug($"Downloading {imageUri}");
            bitmap.EndInit();

            // For a remote URI, EndInit can return while the download is still running. In that
            // case ImageLoaded waits for DownloadCompleted; otherwise the image is already
            // available and ImageLoaded is set at once.
            if (bitmap.IsDownloading)
            {
                RegisterDownloadEvents(bitmap);
            }
            else
            {
                ImageLoaded = true;
            }

            // Assigned even while the download is running, so bindings receive the bitmap right
            // away and ImageLoaded marks when its content has arrived.
            ImageSource = bitmap;
        }

        private void RegisterDownloadEvents(BitmapImage bitmap)
        {
            bitmap.DownloadCompleted += Bitmap_DownloadCompleted;
            bitmap.DownloadFailed += Bitmap_DownloadFailed;
        }

        private void DeregisterDownloadEvents(BitmapImage bitmap)
        {
            bitmap.DownloadCompleted -= Bitmap_DownloadCompleted;
            bitmap.DownloadFailed -= Bitmap_DownloadFailed;
        }

        private void Bitmap_DownloadCompleted(object sender, EventArgs args)
        {
            Logger.Debug($"Finished downloading {imageUri}");
            ImageLoaded = true;
            // The handlers are removed after either outcome, so the bitmap no longer holds
            // references to this object.
            DeregisterDownloadEvents(sender as BitmapImage);
        }

        private void Bitmap_DownloadFailed(object sender, ExceptionEventArgs e)
        {
            Logger.Error($"Downloading {imageUri} failed with exception:\n{e.ErrorException.Message}", e.ErrorException);
            // A failed image takes the whole banner off the screen instead of leaving an empty
            // box.
            RemoveBBAdorner();
            DeregisterDownloadEvents(sender as BitmapImage);
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void BeginShowBanner(AdornerDecorator adornerDecorator, Dispatcher uiDispatcher)
        {
            if (isLoading)
            {
                Logger.Error("Cannot initialize the banner box more than once.");
                return;
            }

            isLoading = true;
            this.adornerDecorator = adornerDecorator;
            this.uiDispatcher = uiDispatcher;

            // Runs on the UI dispatcher at Background priority and ticks after timeout, whether or
            // not Load has finished.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background, uiDispatcher)
            {
                Interval    = timeout
            };
            timer.Tick += BackgroundTimer;
            timer.Start();

            // The index download runs on a pool thread so the UI thread is not blocked.
            ThreadPool.QueueUserWorkItem(Load);
        }

        private void BackgroundTimer(object sender, EventArgs e)
        {
            // Removing the handler and stopping the timer after the first tick makes it fire only
            // once.
            bannerBox.OnTimerElapsed();
            (sender as DispatcherTimer).Tick -= BackgroundTimer;
            (sender as DispatcherTimer).Stop();
        }

        private void Load(object state)
        {
            try
            {
                // Each check returns false to end quietly: there is no ServerUri, no index, the
                // object was disposed, or no banner is usable.
                if( !CheckSettings() )
                    return;

                if (!LoadIndex(out BannerIndex index))
                    return;

                if (!SelectItem(index, out BannerItem selectedItem))
                    return;

                // Only the URI is stored here; the bitmap itself is built in
                // InitializeImageSource.
                this.imageUri = selectedItem.ImageUri;

                this.LandingpageUri = selectedItem.LandingpageUri;

                // Checked so that no work is sent to a dispatcher that is shutting down.
                if (uiDispatcher.HasShutdownStarted || uiDispatcher.HasShutdownFinished)
                    return;

                // Invoke blocks this pool thread until CreateAdorner has run on the UI thread.
                uiDispatcher.Invoke(CreateAdorner);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
        }
        
        private void CreateAdorner()
        {
            try
            {
                bannerBoxAdorner = new BannerBoxAdorner(adornerDecorator, bannerBox);
                adornerDecorator.AdornerLayer.Add(bannerBoxAdorner);
            }
            catch(Exception ex)
            {
                Logger.Error( ex.Message, ex );
            }
            finally
            {
                isLoading = false;
            }
        }

        private void BannerBox_Disappeared(object sender, EventArgs e)
        {
            RemoveBBAdorner();
        }

        private bool CheckSettings()
        {
            return ServerUri != null;
        }

        private bool LoadIndex(out BannerIndex index)
        {
            if (isDisposed)
            {
                index = null;
                return false;
            }

            // A new token is issued only when no source exists yet; otherwise the default token
            // comes back, and it is never cancelled.
            CancellationToken ct = CreateCancellationTokenSource();
            try
            {
                index = NetUtils.GetObjectFromRemoteJson<BannerIndex>(ServerUri, ct);
            }
            finally
            {
                // The source is disposed without cancelling once the fetch ends, whether it
                // succeeded or threw, so a later Dispose finds nothing left to cancel.
                DisposeCancellationTokenSource(false);
            }

            return index != null;
        }

        private bool SelectItem(BannerIndex index, out BannerItem selectedItem)
        {
            if (isDisposed)
            {
                selectedItem = null;
                return false;
            }

            if (null != index.Banners)
            {
                // A missing ExpirationDate counts as DateTime.MaxValue and never expires. The
                // comparison is strict, so an item expiring tomorrow stays, while one whose date
                // is today at midnight is dropped.
                var bannersNonExpired = index.Banners.Where(item => (item.ExpirationDate ?? DateTime.MaxValue) > DateTime.Today).ToList();
                if (bannersNonExpired.Count > 0)
                {
                    // Uniform random pick: with three items, Next(3) returns 0, 1 or 2.
                    selectedItem = bannersNonExpired[new Random().Next(bannersNonExpired.Count)];
                    return true;
                }
            }

            selectedItem = null;
            return false;
        }

        private CancellationToken CreateCancellationTokenSource()
        {
            // This default token is returned when a source already exists, and it can never be
            // cancelled.
            CancellationToken token = new CancellationToken();
            lock (lockCancellationTokenSource)
            {
                if (cancellationTokenSource == null)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                    token = cancellationTokenSource.Token;
                }
            }
            return token;
        }

        /// <summary>
        /// Argumentname cancel bezeicnet false bei normalem und true bei außerordentlichem Ende.
        /// </summary>
        private void DisposeCancellationTokenSource(bool cancel)
        {
            lock (lockCancellationTokenSource)
            {
                if (cancellationTokenSource != null)
                {
                    if( cancel )
                        cancellationTokenSource.Cancel();

                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancels any running index download before isDisposed is set; LoadIndex and
                // SelectItem check that flag before they do any work.
                DisposeCancellationTokenSource(true);
                isDisposed = true;
            }
        }
    }
}
