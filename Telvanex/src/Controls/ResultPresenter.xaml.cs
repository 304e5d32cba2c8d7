/*
 * Shows one result either as a 40 by 40 compact tile or as a detailed view, choosing what to build
 * from the result's wrapper type and type hint. Changes to Result or DisplayMode, and the control
 * becoming visible, all go through UpdateContent, which picks the compact or the detailed path.
 * Slow loads run as LoadTask objects on ResultLoader queues off the UI thread. Compact tiles share
 * one static queue, so their loads run one at a time across all presenters, while each instance
 * gets its own queue for detail loads. Loaded data returns to the UI thread through BeginDispatch
 * or Dispatch, and DisposeContent cancels the tracked compact load and disposes whatever is shown.
 */
using Telvanex.Data;
using Telvanex.Data.Entities;
using Telvanex.Data.Results;
using Telvanex.Export;
using Telvanex.ProjectViewer;
using Telvanex.Shared;
using Telvanex.Shared.Controls;
using Telvanex.Shared.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Telvanex.Controls
{
    public partial class ResultPresenter
    {
        public enum DisplayModes
        {
            Compact,
            Detailed
        }

        /// <summary>
        /// CantileverProperties has no change callback, so changing it does not rebuild the
        /// content; it is read only when a sweep is presented.
        /// </summary>
        public static readonly DependencyProperty CantileverPropertiesProperty =
            DependencyProperty.Register("CantileverProperties", typeof(ICantileverProperties), typeof(ResultPresenter));
        /// <summary>
        /// Setting Result or DisplayMode rebuilds the content through UpdateContent; DisplayMode
        /// starts as Compact.
        /// </summary>
        public static readonly DependencyProperty ResultProperty =
            DependencyProperty.Register("Result", typeof(IResult), typeof(ResultPresenter),
                new PropertyMetadata(ResultProperty_Changed));
        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register("DisplayMode", typeof(DisplayModes), typeof(ResultPresenter),
                new PropertyMetadata(DisplayModes.Compact, DisplayModeProperty_Changed));
        /// <summary>
        /// Compact tiles and their image thumbnails both use this size.
        /// </summary>
        private const double DefaultCompactHeight = 40d;
        private const double DefaultCompactWidth = 40d;
        private const string UnknownContent = "?";
        /// <summary>
        /// Static, so every compact presenter feeds one queue drained by a single worker at a time;
        /// a slow load delays every other tile.
        /// </summary>
        private static readonly ResultLoader sharedLoader = new ResultLoader();

        /// <summary>
        /// The compact load currently queued or running. Its completion callback clears it, and
        /// DisposeContent, Virtualize and hiding set its Cancel flag.
        /// </summary>
        private ILoadTask loadTask;
        /// <summary>
        /// Per instance and created on first use; detail tasks are never stored in loadTask.
        /// </summary>
        private ResultLoader detailsLoader;

        private static void ResultProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ResultPresenter)d).UpdateContent();
        }

        private static void DisplayModeProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ResultPresenter)d).UpdateContent();
        }

        public ResultPresenter()
        {
            InitializeComponent();

            // Each export format is registered only if no instance of its type is present yet, so
            // constructing many presenters registers each format once.
            if (!ExportManager.ExportFormats.Any(x => x is SpecExportInfo))
                ExportManager.RegisterExportInfo(new SpecExportInfo());
            if (!ExportManager.ExportFormats.Any(x => x is PictureExportInfo))
                ExportManager.RegisterExportInfo(new PictureExportInfo());
            if (!ExportManager.ExportFormats.Any(x => x is ThermalExportInfo))
                ExportManager.RegisterExportInfo(new ThermalExportInfo());

            // Unloading disposes content, visibility changes start or cancel loads, and a
            // double-click opens the detailed dialog.
            this.Unloaded += ResultPresenter_Unloaded;
            this.IsVisibleChanged += ResultPresenter_IsVisibleChanged;
            this.MouseDoubleClick += ResultPresenter_MouseDoubleClick;
            this.ToolTip = "Double-click for details";
        }

        /// <summary>
        /// A double-clicked tile opens the detailed view of its result in a modal dialog, with
        /// buttons that raise the export and media bar commands for the result.
        /// </summary>
        private void ResultPresenter_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.DisplayMode != DisplayModes.Compact || this.Result == null)
                return;
            e.Handled = true;

            IResult result = this.Result;
            // Each property set in the initializer triggers UpdateContent; the pass before Result
            // is set finds no result and just clears. The copy is Detailed, so its own
            // double-click handler returns at once and the compact tooltip does not apply; it is
            // cleared.
            var detailed = new ResultPresenter() { DisplayMode = DisplayModes.Detailed, CantileverProperties = this.CantileverProperties, Result = result, ToolTip = null };
            var export = new System.Windows.Controls.Button() { Content = "Export...", Command = Telvanex.ApplicationCommands.ExportResultCommand, CommandParameter = result, Margin = new Thickness(2) };
            // Only a result that is not stored yet can go to the media bar; stored ones are there already.
            var add = new System.Windows.Controls.Button() { Content = "Add to media bar", Command = Telvanex.ApplicationCommands.AddToMediaBarCommand, CommandParameter = result, Margin = new Thickness(2),
                Visibility = result is SWResultWrapper ? Visibility.Visible : Visibility.Collapsed };
            var buttons = new System.Windows.Controls.StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(export);
            buttons.Children.Add(add);
            System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Top);
            // The dialog body has a fixed 900 by 600 size; the button row docks at the top and the
            // detailed presenter, added last, fills the rest.
            var content = new System.Windows.Controls.DockPanel() { Width = 900, Height = 600 };
            content.Children.Add(buttons);
            content.Children.Add(detailed);

            // ShowDialog waits for the dialog to close, which must not happen on the UI thread.
            Task.Run(() => Dialogs.ModalDialogManager.GetInstance().ShowDialog("Result", content, new Dialogs.ModalDialogWithConfirmaton() { IsModalDialogTrueEnabled = true }));
        }

        void ResultPresenter_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releases the shown control's view model and cancels any pending compact load.
            DisposeContent();
        }

        public ICantileverProperties CantileverProperties
        {
            get => (ICantileverProperties)GetValue(CantileverPropertiesProperty);
            set => SetValue(CantileverPropertiesProperty, value);
        }

        public IResult Result
        {
            get => GetValue(ResultProperty) as IResult;
            set => SetValue(ResultProperty, value);
        }

        public DisplayModes DisplayMode
        {
            get => (DisplayModes)GetValue(DisplayModeProperty);
            set => SetValue(DisplayModeProperty, value);
        }

        /// <summary>
        /// Created lazily, so a presenter that stays compact never allocates a detail queue.
        /// </summary>
        private ResultLoader DetailsLoader
        {
            get
            {
                if (detailsLoader == null)
                    detailsLoader = new ResultLoader();
                return detailsLoader;
            }
        }

        /// <summary>
        /// Cancels the pending compact load and drops the content; setting Result or DisplayMode
        /// again, or becoming visible, rebuilds it.
        /// </summary>
        internal void Virtualize()
        {
            if (this.loadTask != null)
                this.loadTask.Cancel = true;

            DisposeContent();
        }

        /// <summary>
        /// A DisplayMode value outside the two enum members does nothing.
        /// </summary>
        private void UpdateContent()
        {
            switch (this.DisplayMode)
            {
                case DisplayModes.Compact:
                    UpdateCompact();
                    break;
                case DisplayModes.Detailed:
                    UpdateDetailed();
                    break;
            }
        }

        /// <summary>
        /// Only ProtoResultWrapper results get a tile; any other Result, null included, leaves the
        /// 40 by 40 area empty.
        /// </summary>
        private void UpdateCompact()
        {
            this.Height = DefaultCompactHeight;
            this.Width = DefaultCompactWidth;
            this.Background = null;

            if (this.Result is ProtoResultWrapper dbResultWrapper)
            {
                UpdateCompact(dbResultWrapper);
                return;
            }

            this.Content = null;
        }

        /// <summary>
        /// Old content is disposed first, which also cancels the previous compact load, and a busy
        /// indicator stays until a loader callback replaces it. CantileverInfo needs no load and
        /// gets its icon at once; unknown hints show a question mark.
        /// </summary>
        private void UpdateCompact(ProtoResultWrapper result)
        {
            DisposeContent();
            this.Content = new BusyIndicator() { Width = 20, Height = 20 };

            switch (result.TypeHint)
            {
                case DBTypesExtension.ProtoResultType.Image:
                    LoadAndUpdateCompactImage(result);
                    break;

                case DBTypesExtension.ProtoResultType.CantileverInfo:
                    this.Content = new CantileverInfoItem();
                    break;

                case DBTypesExtension.ProtoResultType.AcqCol:
                    LoadAndUpdateCompactAcqCol(result);
                    break;

                case DBTypesExtension.ProtoResultType.Empty:
                    LoadAndUpdateCompactEmpty(result);
                    break;
                default:
                    this.Content = "?";
                    break;
            }
        }
        
        private void LoadAndUpdateCompactImage(ProtoResultWrapper result)
        {
            // While hidden only a placeholder is shown; when the tile becomes visible,
            // IsVisibleChanged calls UpdateContent, which comes back here and loads.
            if (IsVisible == false)
            {
                // Defer loading, show empty content item
                this.Content = new ImageItem();
            }
            else
            {
                // The bytes load on the shared loader thread. The thumbnail is then built in a
                // separate task, so onImagedata returns at once and the shared queue moves on
                // while scaling runs.
                Func<byte[]> load = result.LoadAsImage;
                Action<byte[]> onImagedata = (byte[] img) =>
                {
                    Task.Run(() => WpfImageToRawBitmapConverter.CreateThumbnail(img, new Size(DefaultCompactWidth, DefaultCompactHeight)))
                    .ContinueWith(t =>
                    {
                        // A cancelled thumbnail task sets neither image nor error; a fault shows
                        // the inner exception, since Task wraps failures in an AggregateException.
                        if (t.IsCompletedSuccessfully)
                            SetImage(t.Result, null);
                        else if (t.IsFaulted)
                            SetError(t.Exception.InnerException);
                    });
                };
                Load(load, onImagedata, SetError);
            }
        }

        private void LoadAndUpdateCompactAcqCol(ProtoResultWrapper result)
        {
            // The collection root loads on the shared queue, and SetCompactAcqCol picks the icon
            // from its Intention.
            Load(result.LoadAsAcqColRoot, SetCompactAcqCol, SetError);
        }
        
        /// <summary>
        /// An Empty result (a group) is shown as a group. Children load on the loader thread, and
        /// the tile shows their count.
        /// </summary>
        private void LoadAndUpdateCompactEmpty(ProtoResultWrapper result)
        {
            Func<int> load = () =>
            {
                result.LoadChilds();
                // For a group with three children the tile shows 3 over the group icon.
                return result.Childs.Count();
            };
            Load(load, SetCompactGroup, SetError);
        }

        /// <summary>
        /// Updates content of result by executing detail loader.
        /// </summary>
        private void UpdateDetailed()
        {
            this.Background = null;
            // NaN means automatic size in WPF, undoing the fixed 40 by 40 compact size.
            this.Width = this.Height = double.NaN;

            try
            {
                // A DB result is loaded on the detail queue first; an SW result is presented at
                // once on the calling thread, with no DBResult.
                if (this.Result is DBResultWrapper dbResultWrapper)
                {
                    LoadAndUpdateDetailed(dbResultWrapper);
                    return;
                }
                if (this.Result is SWResultWrapper results)
                {
                    UpdateDetailed(results, null);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown synchronously arrive here, mainly from the SW path;
                // queued loads report through SetError themselves.
                SetError(ex);
                return;
            }

            // Any other result type, null included, leaves the detail view empty.
            DisposeContent();
        }

        private void LoadAndUpdateDetailed(DBResultWrapper result)
        {
            DisposeContent();
            Content = new BusyIndicator() { Width = 40, Height = 40 };

            // Runs on the detail queue's thread: loads the inner result in place and passes the
            // same object on.
            Func<DBResult> bufferSettings = () =>
            {
                result.InnerResult.Load();
                return result.InnerResult;
            };

            Action<DBResult> presentResult = dbResult =>
            {
                // Presentation also runs on the loader thread, so the type-specific loads in
                // UpdateDetailed stay off the UI thread; controls are created through
                // BeginDispatch.
                UpdateDetailed(result, dbResult);
            };

            ILoadTask settingLoader = new LoadTask<DBResult>(bufferSettings, presentResult, SetError);
            // Passing true cancels every queued detail task, the running one included, so an
            // earlier result is not presented once its data is done loading. Example: with A
            // running and B waiting, enqueuing C skips B, discards A's data if A is still loading,
            // and then runs C.
            this.DetailsLoader.Enqueue(settingLoader, true);
        }


        /// <summary>
        /// dbResult is null on the SW path. Every case loads on the calling thread except AcqCol,
        /// which queues another detail task.
        /// </summary>
        private void UpdateDetailed(ProtoResultWrapper dbresultWrapper, DBResult dbResult)
        {
            switch (dbresultWrapper.TypeHint)
            {
                case DBTypesExtension.ProtoResultType.Image:
                    UpdateDetailedImage(dbresultWrapper, dbResult);
                    break;

                case DBTypesExtension.ProtoResultType.CantileverInfo:
                    var item = dbresultWrapper.LoadAsCantileverInfo();
                    SetDetailedCantileverInfo(item);
                    break;

                case DBTypesExtension.ProtoResultType.AcqCol:
                    // Possible are SWS, Curves
                    UpdateDetailedAcqCol(dbresultWrapper);
                    break;

                case DBTypesExtension.ProtoResultType.Empty:
                    // Could possibly also be a group with some CapaCurves.
                    UpdateDetailedEmpty(dbresultWrapper, dbResult);
                    break;

                default:
                    // Unknown type hints show a short placeholder text.
                    SetContent("p");
                    break;
            }
        }

        private void UpdateDetailedImage(ProtoResultWrapper dbresultWrapper, DBResult dbResult)
        {
            var image = dbresultWrapper.LoadAsImage();
            // The TryGet result is not checked; whatever metaData it leaves is passed on to the
            // image view model.
            MetaDataHelper.TryGetMetaData(dbResult, "ImageMetaData", out IList<Tuple<string, string>> metaData);
            SetImage(image, metaData);
        }

        private void UpdateDetailedAcqCol(ProtoResultWrapper dbresultWrapper)
        {
            Func<AcqCol> bufferSingleValue = () => dbresultWrapper.LoadAsAcqCol();

            // Runs on the detail loader thread once the collection has loaded.
            Action<AcqCol> presentSingleValue = acqCol =>
            {
                ICantileverProperties cp = null;
                // Dispatch blocks until the UI thread has read the dependency property, which only
                // the owning thread may read; with no Application, cp stays null.
                Dispatch(() => cp = CantileverProperties);

                // Each presentation gets a fresh, empty parameter set.
                var result = new ComputableParameters();

                // Any intention other than Curve, MultiMeasurementUnit (the bot's scripted curves) or
                // Sweep leaves the current content unchanged.
                if (acqCol.Intention == AcqCol.Intentions.Curve || acqCol.Intention == AcqCol.Intentions.MultiMeasurementUnit)
                {
                    List<CurvePlotContent> plotContents = [new(acqCol, 0)];

                    SetDetailedSpectroscopy(plotContents, result);
                }
                else if (acqCol.Intention == AcqCol.Intentions.Sweep)
                {
                    SetDetailedSweepPresenter([acqCol], result, cp);
                }
            };

            ILoadTask task = new LoadTask<AcqCol>(bufferSingleValue, presentSingleValue, SetError);
            // Enqueued without cancelling. From the DB path this runs inside the detail queue's
            // current task, which is still at the queue head, so the new task waits behind it and
            // the same worker loop picks it up instead of a new worker starting.
            this.DetailsLoader.Enqueue(task, false);
        }

        private void UpdateDetailedEmpty(ProtoResultWrapper dbresultWrapper, DBResult dbResult)
        {
            // The curve presenter is used only when there is at least one child, every child is
            // AcqCol, and every child loads as a curve (Curve or MultiMeasurementUnit). Anything
            // else, zero children included, falls back to the group presenter. The children are
            // loaded first, since they are unknown until then.
            dbresultWrapper.LoadChilds();
            var acqCount = dbresultWrapper.Childs.Count(c => c.TypeHint == DBTypesExtension.ProtoResultType.AcqCol);

            if (acqCount > 0 && acqCount == dbresultWrapper.Childs.Count())
            {
                foreach (var dbrw in dbresultWrapper.Childs)
                {
                    // Each child is loaded as AcqCol here, on the calling thread; the first child
                    // that is not a curve ends the loop.
                    if (dbrw.LoadAsAcqCol().Intention is not (AcqCol.Intentions.Curve or AcqCol.Intentions.MultiMeasurementUnit))
                    {
                        SetDetailedGroupPresenter(dbresultWrapper);
                        return;
                    }
                }

                var analyses = new ComputableParameters();
                // The curve presenter receives the group's DBResult, not the children; on the SW
                // path that argument is null.
                SetDetailedCurvePresenter(dbResult, analyses);
            }
            else
                SetDetailedGroupPresenter(dbresultWrapper);
        }

        private void SetCompactAcqCol(AcqCol acqCol)
        {
            // Called from the shared loader thread; the icon is chosen and set on the UI thread.
            BeginDispatch(() =>
            {
                switch (acqCol.Intention)
                {
                    case AcqCol.Intentions.Curve:
                    case AcqCol.Intentions.MultiMeasurementUnit:
                        this.Content = new SingleSpecItem();
                        break;
                    case AcqCol.Intentions.Sweep:
                        this.Content = new SweepItem();
                        break;
                    default:
                        this.Content = "?";
                        break;
                }
            });
        }

        private void SetCompactGroup(int childCount)
        {
            BeginDispatch(() =>
            {
                // A single-cell grid layers the centred count text over the group icon.
                var grid = new System.Windows.Controls.Grid();
                grid.Children.Add(new GroupItem());
                grid.Children.Add(new System.Windows.Controls.TextBlock() { Text = childCount.ToString(), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                this.Content = grid;
            });
        }

        private void SetImage(byte[] image, IList<Tuple<string, string>> metaData)
        {
            // The view model is built on the calling thread and only the control is created on the
            // UI thread; compact thumbnails pass null metadata.
            var imageVM = new ImagePresenterVM()
            {
                ImageData = image,
                MetaData = metaData
            };
            BeginDispatch(() => this.Content = new ImagePresenter() { DataContext = imageVM });
        }

        private void SetDetailedCantileverInfo(CantileverInfo cantInfo)
        {
            // Same split as SetImage: view model on the caller's thread, control on the UI thread.
            var cantlVVM = new CantileverPresenterVM(cantInfo);
            BeginDispatch(() => this.Content = new CantileverPresenter() { DataContext = cantlVVM });
        }

        private void SetDetailedSpectroscopy(List<CurvePlotContent> plotcontents, ComputableParameters analysisParameters)
        {
            // Each CurvePlotContent is cast up to PlotContent in a new list for the plotter.
            BeginDispatch(() => this.Content = new CurvePlotter() { PlottedContents = plotcontents.Cast<PlotContent>().ToList(), ComputableParameters = analysisParameters });
        }

        private void SetDetailedSweepPresenter(List<AcqCol> acqCols, ComputableParameters analysisParameters, ICantileverProperties cantileverProperties)
        {
            var spectroscopyVM = new SweepPresenterVM(analysisParameters, acqCols, cantileverProperties, resultsvisible: true);
            BeginDispatch(() => this.Content = new SweepPresenter() { DataContext = spectroscopyVM });
        }

        private void SetDetailedGroupPresenter(ProtoResultWrapper dbResultWrapper)
        {
            BeginDispatch(() => this.Content = new ResultGroupPresenter() { DataContext = dbResultWrapper });
        }

        private void SetDetailedCurvePresenter(DBResult dbResult, ComputableParameters analysisParameters)
        {
            var spectroscopyVM = new CurvePresenterVM(dbResult, analysisParameters, sensitivitycontrol: false);
            // The same view model goes in as constructor argument and as DataContext.
            BeginDispatch(() => this.Content = new CurvePresenter(spectroscopyVM) { DataContext = spectroscopyVM });
        }

        /// <summary>
        /// Any failed load, compact or detailed, replaces the content with the exception text.
        /// </summary>
        private void SetError(Exception ex)
        {
            BeginDispatch(() =>
            {
                this.Content = GetErrorPresenter(ex);
            });
        }

        private void SetContent(object content)
        {
            BeginDispatch(() => this.Content = content);
        }

        private void DisposeContent()
        {
            // Must run on the UI thread because it reads and clears Content. The shown element's
            // view model is disposed first, then the element itself if it is disposable.
            if (this.Content is FrameworkElement fe)
                (fe.DataContext as IDisposable)?.Dispose();

            (this.Content as IDisposable)?.Dispose();

            // Only the tracked compact load is cancelled; queued detail tasks keep running.
            if (this.loadTask != null)
                this.loadTask.Cancel = true;

            this.Content = null;
        }

        private System.Windows.Controls.TextBox GetErrorPresenter(Exception ex)
        {
            // ToString includes the exception type, message, inner exceptions and stack trace.
            var tb = new System.Windows.Controls.TextBox() { Text = ex.ToString() };
            tb.IsReadOnly = true;
            // Colours are fixed rather than taken from inherited brushes.
            tb.Background = System.Windows.Media.Brushes.White;
            tb.Foreground = System.Windows.Media.Brushes.Black;
            return tb;
        }

        private void ResultPresenter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == true)
            {
                // Rebuilding starts any load deferred while hidden, such as a compact image.
                UpdateContent();
            }
            else
            {
                // Hiding only sets the flag; data that already passed the task's post-load check
                // is still presented.
                if (this.loadTask != null)
                    this.loadTask.Cancel = true;
            }
        }

        private void Load<T>(Func<T> load, Action<T> onSuccess, Action<Exception> onError)
        {
            // Runs from the task's finally block, so loadTask is cleared after success, error or
            // cancellation alike.
            Action onComplete = () => this.loadTask = null;

            this.loadTask = new LoadTask<T>(load, onSuccess, onError, onComplete);
            // Never cancels other tiles' tasks on the shared queue.
            sharedLoader.Enqueue(this.loadTask, false);
        }

        /// <summary>
        /// Cancel is checked before and after the load, so cancelling during a load lets it finish
        /// but discards the data. Exceptions from load or onSuccess go to onError, and the
        /// completion callback runs in every case.
        /// </summary>
        private class LoadTask<TData> : ILoadTask
        {
            private readonly Action complete;

            public bool Cancel { get; set; }

            public LoadTask(Func<TData> load, Action<TData> onSuccess, Action<Exception> onError, Action onComplete = null)
            {
                this.onError = onError;
                this.load = load;
                this.onSuccess = onSuccess;
                this.complete = onComplete;
            }

            public void Run()
            {
                try
                {
                    if (Cancel)
                        return;
                    var data = this.load();
                    if (Cancel)
                        return;
                    this.onSuccess(data);
                }
                catch (Exception ex)
                {
                    this.onError(ex);
                }
                finally
                {
                    this.complete?.Invoke();
                }
            }

            private Func<TData> load { get; }
            private Action<TData> onSuccess { get; }
            private Action<Exception> onError { get; }
        }

        /// <summary>
        /// A task stays at the head of the queue while it runs and is removed only afterwards, so
        /// an empty queue means no worker is active. Enqueue uses that to decide whether to start a
        /// thread-pool worker, and one worker drains the queue in order, so the tasks of one loader
        /// never run in parallel.
        /// </summary>
        private class ResultLoader
        {
            private readonly object queueLock = new object();
            private readonly Queue<ILoadTask> queue = new Queue<ILoadTask>();

            public void Enqueue(ILoadTask task, bool cancelRunning)
            {
                bool isIdle = false;
                lock (queueLock)
                {
                    isIdle = queue.Count == 0; // This will be true until LoadThread was finished. Enqueueing while thread is running will not trigger LoadThread

                    // Marks the waiting tasks and the one running at the head.
                    if (cancelRunning)
                        foreach (var item in queue)
                            item.Cancel = true;
                    queue.Enqueue(task);
                }

                if (isIdle)
                    ThreadPool.QueueUserWorkItem(LoadThread);
            }

            /// <summary>
            /// Peeks rather than dequeues, so the running task keeps Count above zero and Enqueue
            /// starts no second worker. The loop ends once the queue is found empty, and the next
            /// Enqueue then starts a new worker.
            /// </summary>
            private void LoadThread(object item)
            {
                ILoadTask running;

                do
                {
                    running = null;
                    lock (queueLock)
                    {
                        if (queue.Count > 0)
                            running = queue.Peek();
                    }
                    if (running != null)
                    {
                        running.Run(); // Long running. New queue items can be added meanwhile.
                        lock (queueLock)
                        {
                            queue.Dequeue();
                        }
                    }
                } while (running != null);
            }
        }

        /// <summary>
        /// Cancel is set from the UI thread and read by the worker that calls Run.
        /// </summary>
        private interface ILoadTask
        {
            bool Cancel { get; set; }

            void Run();
        }

        /// <summary>
        /// Runs the action inline on the UI thread and otherwise queues it without waiting; with no
        /// Application nothing runs.
        /// </summary>
        private void BeginDispatch(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Possible exception if application is no longer running
            if (dispatcher == null)
                return;

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Like BeginDispatch, but waits for the action to finish, so values it assigns can be used
        /// afterwards.
        /// </summary>
        private void Dispatch(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Possible exception if application is no longer running
            if (dispatcher == null)
                return;

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
