namespace Telvanex.Resources;

/// <summary>
/// UI-relevant strings. Constants that should not be localized in any case
/// are also placed here, semantically grouped by the modules they belong to
/// (logs, ui, controls).
///
/// Use string formatting if localized strings require parameters.
/// </summary>
public static class UI
{
    /// <summary>The microscope device name.</summary>
    public const string MicroscopeName = "Optical Microscope";
    /// <summary>The pressure ctrl name.</summary>
    public const string PressureCtrlName = "Pressure System";
    /// <summary>The pipeline name.</summary>
    public const string PipelineName = "Video Manager";
    /// <summary>The barcode reader name.</summary>
    public const string BarcodeReaderName = "Barcode Reader";
    /// <summary>The camera name.</summary>
    public const string CameraName = "Camera";
    /// <summary>The bot name.</summary>
    public const string BotName = "Bot";
    /// <summary>The temperature controller name.</summary>
    public const string TemperatureControllerName = "Temperature Controller";

    /// <summary>Error message for a non-supported frame format.</summary>
    public static string Video_UnsupportedFormat(string format) => $"Unsupported image format for NV12 conversion: {format}";

    /// <summary>Information message when using software backend instead of hardware backend.</summary>
    public const string PipelineNoAccel = "No hardware support for video management available. Using slower software backend as fallback.";

    /// <summary>Log for to left port move.</summary>
    public const string Bot_MoveLeftPort = "To Left Port";
    /// <summary>Log for to right port move.</summary>
    public const string Bot_MoveRightPort = "To Right Port";

    /// <summary>Error message while retrieving the versions of the camera or the AI1200 board.</summary>
    public const string Video_UnknownCapabilities = "Error while retrieving hardware/software implementation version";

    /// <summary>Error message for unsupported scaling, e.g. scaling is not power of two.</summary>
    public const string Video_ScalingError = "Error while scaling image";

    /// <summary>Error message while reconfiguring cameras if cameras are not compatible.</summary>
    public const string Video_IncompatibleCameraSettings = "The connected cameras are not compatible";

    /// <summary>Reasons for actions aborted in some way (i.e. AI-kit initialization aborted).</summary>
    public const string Action_Aborted = "Aborted due to user request.";

    /// <summary>Message caption when aborting the scan.</summary>
    public const string Action_Aborting = "Aborting...";

    /// <summary>Message format for new version notification.</summary>
    public const string Update_QuestionFormat = "A new version ({0}) of the software is available.";

    /// <summary>Message title for user confirmation text for downloading software update.</summary>
    public const string Update_QuestionDownloadHint = "Go to the homepage where you can download the new version";

    /// <summary>Message title for user confirmation text for postponing the software update.</summary>
    public const string Update_QuestionLaterHint = "You will be asked again after restarting the software";
}
