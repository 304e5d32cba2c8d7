using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telvanex.Base.Commands;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;

namespace Telvanex.Actions
{
    /// <summary>
    /// Performs camera calibration.
    /// </summary>
    public class StageCalibrationXY : CameraDependentAction
    {
        /// <summary>
        /// The overlay shown.
        /// </summary>
        protected StageCalibrationXYOverlay scOverlay;

        /// <summary>
        /// The calibration plate headline.
        /// </summary>
        private string CalibrationPlateHeadline = "Calibration Plate";

        /// <summary>
        /// Initializes a new instance of the <see cref="StageCalibrationXY"/> class.
        /// </summary>
        /// <param name="name">The name of the action.</param>
        /// <param name="requiredCamera">The required camera.</param>
        protected StageCalibrationXY(string name, Settings.CameraPositions requiredCamera)
            : base(name, requiredCamera)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StageCalibrationXY"/> class.
        /// </summary>
        public StageCalibrationXY()
            : this("Stage Calibration XY", CameraPositions.Bottom)
        {
        }

        /// <summary>
        /// Gets the stage calibration description.
        /// </summary>
        /// <value>
        /// The stage calibration description.
        /// </value>
        protected StageCalibrationXYDescription ScDescription { get; private set; }

        /// <summary>
        /// Gets the video overlay.
        /// </summary>
        /// <value>
        /// The video overlay.
        /// </value>
        protected virtual UIElement VideoOverlay { get { return scOverlay ?? (scOverlay = new StageCalibrationXYOverlay(700)); } }

        /// <summary>
        /// <see cref="CameraDependentAction.PrepareUI(Environment)"/>
        /// </summary>
        protected override void PrepareUI(Environment env)
        {
            base.PrepareUI(env);

            // Only a left plate named exactly "Calibration Plate" is accepted; any other plate
            // aborts preparation with an exception.
            if (env.Worktable.LeftPlate.Name != this.CalibrationPlateHeadline)
                throw new Exception(this.CalibrationPlateHeadline + " is not loaded");

            // OK stays hidden until the description reports IsAdjusting, which happens only after
            // a move to a reference position (see ScDescription_PropertyChanged).
            ShowOkButton = false;

            // The description keeps a reference to the bot, so the bot's presence is checked
            // before the description is built.
            env.DeviceManager.EnsureBotIsPresent();

            // Positions depend on worktable
            IEnumerable<StageCalibrationXYDescription.ReferencePositions> refPos = GetRefPos(env.Worktable);

            // Translated coordinate system depends on worktable
            CoordinateSystem initialCameraCoordinates = GetCalibrationCoordinates(env.Worktable);

            ScDescription = new StageCalibrationXYDescription(env.DeviceManager.Bot, refPos, initialCameraCoordinates);

            // This handler drives the OK button. ResetUI removes it and disposes the description,
            // so every PrepareUI must be followed by a ResetUI.
            ScDescription.PropertyChanged += ScDescription_PropertyChanged;
            Description = this.ScDescription;

            if (VideoOverlay != null)
                env.ToolPool.GetViewManager<VideoToolManager>().Show(this.VideoOverlay, VideoToolMode.Unscaled);
        }

        /// <summary>
        /// <see cref="CameraDependentAction.PerformAction(Environment)"/>
        /// </summary>
        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            ApplyNewValues(e);
        }

        /// <summary>
        /// Determines whether new values should be applied.
        /// </summary>
        /// <param name="e">The environment.</param>
        protected virtual void ApplyNewValues(Environment e)
        {
            // Check if user wants to change the offset
            Vector2D newOffset = new Vector2D(ScDescription.TotalCorrectionX, ScDescription.TotalCorrectionY);
            // The proposed offset is the whole accumulated correction, not a delta added to the
            // current offset. It is stored only on "Yes" and takes effect after a restart.
            if (AskUser("Yes", "No", $"Do you want to apply the new offset of {newOffset}? The currently active offset is {e.DeviceManager.Settings.BotSettings.BottomCameraOffset}.") == "Yes")
            {
                e.DeviceManager.Settings.BotSettings.BottomCameraOffset = newOffset;
                AskUser("Please restart the software to apply the new offset.");
            }
        }

        /// <summary>
        /// <see cref="CameraDependentAction.ResetUI(Environment)"/>
        /// </summary>
        protected override void ResetUI(Environment e)
        {
            base.ResetUI(e);
            if (this.VideoOverlay != null)
                e.ToolPool.GetViewManager<VideoToolManager>().Hide(VideoOverlay, VideoToolMode.Unscaled);

            // Unsubscribe before Dispose: Dispose clears NavigationVM, which raises IsAdjusting
            // and would otherwise switch ShowOkButton through the handler.
            this.ScDescription.PropertyChanged -= ScDescription_PropertyChanged;
            this.ScDescription.Dispose();
        }

        /// <summary>
        /// Gets the calibration coordinates.
        /// </summary>
        /// <param name="worktable">The current worktable.</param>
        /// <returns><see cref="CoordinateSystem"/></returns>
        protected virtual CoordinateSystem GetCalibrationCoordinates(Worktable.Worktable worktable)
        {
            // A zero translation makes the calibration frame coincide with stage coordinates, so
            // the correction starts at (0, 0). Overrides can start from another offset.
            return worktable.StageCoordinates.AddTranslatedChild(Vector2D.Zero);
        }


        /// <summary>
        /// Gets the reference positions.
        /// </summary>
        /// <param name="worktable">The worktable.</param>
        /// <returns>Enumerable list of <see cref="StageCalibrationXYDescription.ReferencePositions"/>.</returns>
        protected virtual IEnumerable<StageCalibrationXYDescription.ReferencePositions> GetRefPos(Worktable.Worktable worktable)
        {
            // A single reference position at x = -89.75 mm, y = 0, given in stage coordinates.
            return new List<StageCalibrationXYDescription.ReferencePositions>() { new StageCalibrationXYDescription.ReferencePositions("Reference Position", new Pos2D(Length.FromMillimeter(-89.75), Length.Zero, worktable.StageCoordinates)) };
        }

        /// <summary>
        /// Enables/disables the prompt button, based on whether the overlay is in use at the moment.
        /// </summary>
        private void ScDescription_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // OK is offered only while navigation is active, so the operator cannot confirm before
            // the stage has moved to a reference.
            if (e.PropertyName == nameof(this.ScDescription.IsAdjusting))
                this.ShowOkButton = this.ScDescription.IsAdjusting;
        }
    }
}
