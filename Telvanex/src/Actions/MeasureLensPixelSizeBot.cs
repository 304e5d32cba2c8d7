/*
 * Calibrates a lens's magnification by moving the stage between two reference points and comparing
 * the stage distance with how far the mark moved in camera pixels. PerformAction runs the steps in
 * order: lens choice, focus prompt, editable offsets, a move to each point with a crosshair
 * reading, return to the start, then a summary the user may apply. Each prompt returns the button
 * chosen, and Cancel ends the sequence. Every prompt reuses uiDescription and swaps InnerContent
 * for its step. uiDescription and dispatcher come from PrepareBusyUI, and ResetUI re-enables
 * dragging, hides the selector and clears the content.
 */
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Telvanex.Actions;

/// <summary>
/// This actions acquires the actual pixel size.
/// </summary>
public class MeasureLensPixelSizeBot : CameraDependentAction
{
    /// <summary>
    /// Content shown inside the shared prompt view; each step sets it and clears it when done.
    /// </summary>
    object innerContent;
    /// <summary>
    /// Taken from uiDescription in PrepareBusyUI; selector tool calls go through it.
    /// </summary>
    Dispatcher dispatcher;
    MeasureLensPixelSizeDescription uiDescription;
    LensInfo selectedLens;
    readonly ConditionalButtonInfo CancelBtn;
    readonly ConditionalButtonInfo ContinueBtn;


    internal MeasureLensPixelSizeBot() : base("Calibrate Pixel Size",CameraPositions.Bottom)
    {
        CancelBtn = new("Cancel", () => true);
        // Continue is enabled only while a lens is selected; the SelectedLens setter re-evaluates
        // it.
        ContinueBtn = new("Continue", () => SelectedLens is not null);
    }

    public object InnerContent
    {
        get => innerContent;
        set
        {
            innerContent = value;
            NotifyPropertyChanged(nameof(InnerContent));
        }
    }

    public LensInfo SelectedLens
    {
        get => selectedLens;
        set
        {
            selectedLens = value;
            ContinueBtn.OnConditionChanged();
        }
    }

    /// <summary>
    /// With this default, offsets A are +100 µm and offsets B are -100 µm on each axis, so the two
    /// reference points start 200 µm apart per axis.
    /// </summary>
    static readonly Length DefaultOffset = Length.FromMicrometer(100);

    protected override void PrepareUI(Environment e)
    {
        base.PrepareUI(e);
        CurrentState = "This action calibrates the scale for your objectives.";
        Description = new DefaultDescription { DataContext = this };
        
        e.DeviceManager.EnsureMicroscopeIsReady();
        e.DeviceManager.EnsureBotIsPresent();
        e.DeviceManager.EnsureVideoFeedReady();
        // Only PixelSizeX is passed on to the summary, so both axes must have the same pixel size.
        if (!e.DeviceManager.VideoFeed.PixelSizeX.Equals(e.DeviceManager.VideoFeed.PixelSizeY)) 
        {
            throw new Exception("Cannot handle cameras with non-quadratic pixels.");
        }
    }

    protected override void PrepareBusyUI(Environment e)
    {
        base.PrepareBusyUI(e);
        // Clearing the lens disables Continue until the user picks one.
        SelectedLens = null;
        uiDescription = new MeasureLensPixelSizeDescription { DataContext = this };
        dispatcher = uiDescription.Dispatcher;
    }

    protected override void PerformAction(Environment e)
    {
        base.PerformAction(e);
        if (!SelectLens(e.DeviceManager.Settings.MicroscopeSettings)) return;
        if (!AskUser("Focus on the sample mark.")) return;

        // Dragging the video stays disabled until ResetUI, including after an early return.
        e.videoControl.isDragDisabled = true;

        var bot = e.DeviceManager.Bot;

        var currentPos = bot.GetCurrentStagePos().ToXY();
        Pos2D p1, p2;
        // A cancel here, or at either CalculateOffset below, returns before the move back to
        // currentPos.
        if (!CalculateReferencePositions(currentPos, out p1, out p2)) return;

        // arrive at position 1
        bot.MoveXY(p1);
        System.Windows.Vector offset1;
        if (!CalculateOffset(e.ToolPool, out offset1)) return;
        // arrive at position 2
        bot.MoveXY(p2);
        System.Windows.Vector offset2;
        if (!CalculateOffset(e.ToolPool, out offset2)) return;

        // return to the starting position
        bot.MoveXY(currentPos);

        // prepare the summary to the user
        LensEditor calculatedLengths = GetLensSummary(p1, p2, offset1, offset2,
            e.DeviceManager.VideoFeed.PixelSizeX);

        ApplyNewPixelSizes(e.DeviceManager.Settings.MicroscopeSettings, calculatedLengths);
    }

    protected override void ResetUI(Environment e)
    {
        base.ResetUI(e);
        e.videoControl.isDragDisabled = false;
        e.ToolPool.GetTool<SelectorTool>().Hide();
        InnerContent = null;
    }


    bool AskUser(string message)
    {
        CurrentState = message;
        return AskUser(CancelBtn, ContinueBtn, uiDescription) != CancelBtn;
    }

    bool SelectLens(IMicroscopeSettings settings)
    {
        InnerContent = settings.TargetLens.AllowedValues;
        if (!AskUser("Select which lens to calibrate:")) return false;
        if (SelectedLens == null) throw new Exception("No lens selected.");
        // The chosen lens becomes the microscope's target lens before any measurement.
        settings.TargetLens.BlockingSet(SelectedLens);
        InnerContent = null;
        return true;
    }

    /// <summary>
    /// Shows four editable offsets and adds them to the current stage position; e.g. at (5000,
    /// 3000) µm with defaults, p1 is (5100, 3100) and p2 is (4900, 2900). On cancel both outputs
    /// stay default.
    /// </summary>
    bool CalculateReferencePositions(Pos2D currentStagePosition, out Pos2D p1, out Pos2D p2)
    {
        p1 = default;
        p2 = default;

        var offsetAX = new QuantifiedValueLength("OffsetA.x", DefaultOffset);
        var offsetAY = new QuantifiedValueLength("OffsetA.y", DefaultOffset);
        var offsetBX = new QuantifiedValueLength("OffsetB.x", DefaultOffset * -1);
        var offsetBY = new QuantifiedValueLength("OffsetB.y", DefaultOffset * -1);
        InnerContent = new QuantifiedValue[] { offsetAX, offsetAY, offsetBX, offsetBY };

        if (!AskUser("Adjust reference positions if required.")) return false;
        InnerContent = null;

        p1 = currentStagePosition + new Vector2D(offsetAX.QuantifiedValue, offsetAY.QuantifiedValue);
        p2 = currentStagePosition + new Vector2D(offsetBX.QuantifiedValue, offsetBY.QuantifiedValue);
        return true;
    }

    bool CalculateOffset(ToolPool toolPool, out System.Windows.Vector offset)
    {
        offset = new(0, 0);
        var selector = toolPool.GetTool<SelectorTool>();
        // The selector is shown on the UI thread; on cancel it stays visible until ResetUI hides
        // it.
        dispatcher.Invoke(() => selector.Show());
        if (!AskUser("Select the mark with the crosshair.")) return false;
        offset = ReadOffset(toolPool);
        dispatcher.Invoke(() => selector.Hide());
        return true;
    }

    /// <returns>The pixel offset of the selector.</returns>
    System.Windows.Vector ReadOffset(ToolPool toolPool)
    {
        // Dispatcher.Invoke is synchronous, so offset is filled before it is returned; the
        // selector is hidden here and again by CalculateOffset.
        System.Windows.Vector offset = default;
        var selector = toolPool.GetTool<SelectorTool>();
        dispatcher.Invoke(() =>
        {
            offset = selector.GetSelectorPxOffset(false);
            selector.Hide();
        });
        return offset;
    }

    LensEditor GetLensSummary(Pos2D p1, Pos2D p2, System.Windows.Vector offset1, System.Windows.Vector offset2, Length pixelLength)
    {
        // The stage distance is signed p1 minus p2, while the pixel distance is absolute; with
        // default offsets realX and realY are 200 µm, and a mark that moved from x -150 to 250 px
        // gives pxX 400.
        Length realX = (p1.X - p2.X), realY = (p1.Y - p2.Y);
        double pxX = Math.Abs(offset2.X - offset1.X), pxY = Math.Abs(offset2.Y - offset1.Y);
        return new(pxX, pxY, realX, realY, pixelLength);
    }

    void ApplyNewPixelSizes(IMicroscopeSettings settings, LensEditor summary) 
    {
        InnerContent = summary;
        CurrentState = "Do you want to apply the new values?";
        // Answering No leaves the settings untouched.
        if (AskUser("No", "Yes", uiDescription, false) == "No") return;
        CurrentState = null;
        InnerContent = null;
        // Stores the summary's new magnification for the lens chosen at the start.
        settings.SetActualLensMagnification(SelectedLens, summary.NewMagnification.QuantifiedValue);

        AskUser((object)"You need to restart the software to apply the configuration.");
    }
}
