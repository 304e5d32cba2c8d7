using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telvanex.Devices;
using Telvanex.Shared.Units;
using Telvanex.StatusManager;

namespace Telvanex.Controls
{
    /// <summary>
    /// The live video with its overlays. Dragging the image with the mouse moves the stage by the
    /// dragged distance, so the sample follows the mouse; the moves run one after another on a
    /// worker started by StartThread.
    /// </summary>
    public partial class VideoView : UserControl, IDisposable
    {
        private readonly VideoViewVM vm;
        private readonly DisplayManager displayManager;
        private readonly BlockingCollection<Vector2D> moves = new();
        private Task mover;
        private Point? dragStart;

        /// <summary>
        /// Set while an action must not have the stage moved by dragging.
        /// </summary>
        public bool isDragDisabled;

        public VideoView(VideoViewVM vm, Environment env)
        {
            InitializeComponent();
            this.vm = vm;
            displayManager = env.EnvironmentModel.DisplayManager;
            DataContext = env.InstrumentController;
            vm.TakeImageVideoView = TakeImage;
            video.MouseLeftButtonDown += OnDragStart;
            video.MouseLeftButtonUp += OnDragEnd;
        }

        public void AddToVideoView(UIElement e) => scaledLayer.Children.Add(e);

        public void RemoveFromVideoView(UIElement e) => scaledLayer.Children.Remove(e);

        public void AddToVideoViewUnscaled(UIElement e) => unscaledLayer.Children.Add(e);

        public void RemoveFromVideoViewUnscaled(UIElement e) => unscaledLayer.Children.Remove(e);

        /// <summary>
        /// Starts the worker that carries out the drag moves.
        /// </summary>
        public void StartThread()
        {
            mover = Task.Factory.StartNew(MoveLoop, TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            moves.CompleteAdding();
            mover?.Wait(TimeSpan.FromSeconds(5));
        }

        private void OnDragStart(object sender, MouseButtonEventArgs e)
        {
            if (isDragDisabled)
                return;
            dragStart = e.GetPosition(video);
            video.CaptureMouse();
        }

        private void OnDragEnd(object sender, MouseButtonEventArgs e)
        {
            video.ReleaseMouseCapture();
            if (dragStart == null || isDragDisabled || moves.IsAddingCompleted || !displayManager.HasValues)
            {
                dragStart = null;
                return;
            }
            // The image is laid out in video pixels. Image pixels point down, stage Y points up.
            var delta = e.GetPosition(video) - dragStart.Value;
            dragStart = null;
            moves.Add(new Vector2D(displayManager.PxToWidth(delta.X), -displayManager.PxToHeight(delta.Y)));
        }

        private void MoveLoop()
        {
            foreach (var dragged in moves.GetConsumingEnumerable())
            {
                try
                {
                    var bot = vm.DeviceManager.Bot;
                    if (!vm.DeviceManager.IsBotReady || !bot.TryLock(out var lockControl))
                        continue;
                    using (lockControl)
                    {
                        var here = bot.GetCurrentStagePos().ToXY();
                        bot.MoveXY(here - dragged);
                    }
                }
                catch (Exception ex)
                {
                    vm.StatusManager.AddMessage(StatusError.RuntimeError("Stage", ex));
                }
            }
        }

        private BitmapSource TakeImage()
        {
            return Dispatcher.Invoke(() =>
            {
                var bitmap = new RenderTargetBitmap((int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(this);
                bitmap.Freeze();
                return bitmap;
            });
        }
    }
}
