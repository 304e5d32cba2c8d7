/*
 * Lets the user rotate a camera until stage motion follows a draggable on-screen reference box.
 * PrepareUI checks the bot and video feed and sets the sweep width. PrepareBusyUI adds the box to
 * the tool pool. PerformAction sweeps the stage on a background task while the user is asked to
 * confirm, and ResetUI detaches the box's handlers and removes it. The sweep task and the waiting
 * thread share the run flag, the error slot and the reset event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telvanex.Actions;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Actions
{
    public class AlignCameraBot : InteractiveAction
    {
        Length xRange;
        IStageController stageController;
        private bool inDrag;
        private Point dragStartPoint;
        /// <summary>
        /// Reset in PrepareUI; when set, the sweep loop stops after its negative-side move instead
        /// of going on.
        /// </summary>
        private readonly ManualResetEventSlim cancelSynchEvent;
        private Control referenceRect;
        public AlignCameraBot()
            :base("Align Camera")
        {
            cancelSynchEvent = new ManualResetEventSlim();
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            var dm = e.DeviceManager;
            dm.EnsureBotIsPresent();
            dm.EnsureVideoFeedReady();

            cancelSynchEvent.Reset();
            stageController = dm.Bot;
            // 400 µm gives a sweep from -200 µm to +200 µm around the starting position.
            xRange = Length.FromMicrometer(400);
            Description = new DefaultDescription() { DataContext = this };

            CurrentState = $"This action repeatedly moves the stage {xRange / -2} to {xRange / 2} from the current position. Align the half-transparent tool with a mark on the sample and rotate the camera until it moves along the reference tool";
        }

        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);

            var semiTransparentBlue = (Brush)new BrushConverter().ConvertFrom("#8081CFF4");
            // Its TranslateTransform is what the drag handlers shift, so it must be set here.
            referenceRect = new UserControl
            {
                Background = semiTransparentBlue,
                Width = 300,
                Height = 300,
                RenderTransform = new TranslateTransform(),
            };
            referenceRect.MouseMove += referenceRect_MouseMove;
            referenceRect.MouseLeftButtonDown += referenceRect_MouseLeftButtonDown;
            referenceRect.MouseLeftButtonUp += referenceRect_MouseLeftButtonUp;
            referenceRect.MouseWheel += referenceRect_MouseWheel;

            e.ToolPool.AddUnmanagedView(referenceRect);
        }

        private void referenceRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag; Handled stays false so the release keeps routing to other handlers.
            if (inDrag)
            {
                (sender as FrameworkElement).ReleaseMouseCapture();
                dragStartPoint = e.GetPosition(null);
                inDrag = false;
                e.Handled = false;
            }
        }

        /// <summary>
        /// Capturing the mouse keeps move events coming while the pointer leaves the box during a
        /// drag.
        /// </summary>
        private void referenceRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).CaptureMouse();
            inDrag = true;
            dragStartPoint = e.GetPosition(null);
            e.Handled = true;
        }

        private void referenceRect_MouseMove(object sender, MouseEventArgs e)
        {
            if (inDrag)
            {
                var frameworkElement = sender as FrameworkElement;
                var mousePosition = e.GetPosition(null);
                var translate = (TranslateTransform)(frameworkElement).RenderTransform;
                // Only the change since the last event is added, because dragStartPoint is moved
                // forward each time; going from (100,100) to (110,95) shifts the box by +10, -5.
                translate.X += mousePosition.X - dragStartPoint.X;
                translate.Y += mousePosition.Y - dragStartPoint.Y;
                (frameworkElement).RenderTransform = translate;
                dragStartPoint = mousePosition;
                e.Handled = true;
            }
        }

        private void referenceRect_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each side changes by a fifth of the wheel delta with integer division, so a 120
            // notch grows 300 to 324.
            referenceRect.Width = referenceRect.Width = referenceRect.Width + e.Delta/5;
            referenceRect.Height = referenceRect.Height = referenceRect.Height + e.Delta/5;
            // Shrinking below 100 is clamped: 110 minus 24 gives 86, which becomes 100.
            referenceRect.Width = Math.Max(referenceRect.Width, 100);
            referenceRect.Height = Math.Max(referenceRect.Height, 100);
            e.Handled = true;
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            // The starting XY position is both the centre of the sweep and where the stage returns
            // afterwards.
            var originalPos = stageController.GetCurrentStagePos().ToXY();
            Velocity v = Velocity.FromDistance(Length.FromMicrometer(50));
            Exception moveError = null;
            bool run = true;

            var moveTask = new Task(() =>
            {
                try
                {
                    do
                    {
                        stageController.MoveXY(originalPos.TranslateX(xRange / -2), v);
                        // Pauses up to 500 ms at the negative end; if the event is set, the loop
                        // exits before the positive move.
                        if (cancelSynchEvent.Wait(500))
                            break;
                        stageController.MoveXY(originalPos.TranslateX(xRange / 2), v);
                    } while (run);
                }
                catch (Exception ex)
                {
                    moveError = ex;
                }
            });
            moveTask.Start();

            AskUser(
                   "Done",
                   "Press Done when the camera is aligned.");
            // After Done the loop finishes its current pass and stops at the next run check; Wait
            // then joins the task so its error can be read.
            run = false;
            moveTask.Wait();
            if (moveError != null)
            {
                // A move failure from the task is thrown here, wrapped, and the stage is then not
                // moved back.
                throw new Exception("Lens magnifications are not valid and/or the printer head is positioned near the limit of allowed movement.", moveError);
            }
            stageController.MoveXY(originalPos);
        }

        protected override void ResetUI(Environment e)
        {
            // Handlers are detached before removal so the box stops steering transforms; nothing
            // is removed if PrepareBusyUI never created it.
            base.ResetUI(e);

            if (referenceRect != null)
            {
                referenceRect.MouseMove -= referenceRect_MouseMove;
                referenceRect.MouseLeftButtonDown -= referenceRect_MouseLeftButtonDown;
                referenceRect.MouseLeftButtonUp -= referenceRect_MouseLeftButtonUp;
                referenceRect.MouseWheel -= referenceRect_MouseWheel;
                e.ToolPool.RemoveUnmanagedView(referenceRect);
            }
        }
    }
}
