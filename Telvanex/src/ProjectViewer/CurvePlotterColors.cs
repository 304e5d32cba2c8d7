using Telvanex.Data;
using System.Windows;
using System.Windows.Controls;
using Color = System.Drawing.Color;

namespace Telvanex.ProjectViewer;

/// <summary>
/// Colors that <see cref="CurvePlotter"/> uses for it's plots.
/// </summary>
internal static class CurvePlotterColors {
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.ZForce"/>
  /// </summary>
  internal static HSVColor Hue_TimeZ = new() { hue = 90, saturation = 80, value = 80 };
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.VForce"/>
  /// </summary>
  internal static HSVColor Hue_TimeV = new() { hue = 10, saturation = 80, value = 80 };
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.Raw"/>
  /// </summary>
  internal static HSVColor Hue_Raw = new() { hue = 90, saturation = 80, value = 80 };
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.Rolled"/>
  /// </summary>
  internal static HSVColor Hue_Roll = new() { hue = 10, saturation = 80, value = 80 };
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.Smoothened"/>
  /// </summary>
  internal static HSVColor Hue_Real = new() { hue = 210, saturation = 80, value = 80 };
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.Staircase"/>
  /// </summary>
  internal static HSVColor Hue_Sens = new() { hue = 280, saturation = 80, value = 80 };
  /// <summary>
  /// Specific hue-value for <see cref="CurvePlottingModes.Thermal"/>
  /// </summary>
  internal static HSVColor Hue_Thermal = new() { hue = 200, saturation = 45, value = 80 };

  #region Brushes
  /// <summary>
  /// Brush with a hue-value of <see cref="Hue_Real"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_Force = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Real);
  /// <summary>
  /// Brush for <see cref="CurvePlottingModes.Rolled"/> with a hue-value of <see cref="Hue_Roll"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_Roll = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Roll);
  /// <summary>
  /// Brush for <see cref="CurvePlottingModes.Raw"/> with a hue-value of <see cref="Hue_Raw"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_Raw = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Raw);
  /// <summary>
  /// Brush for <see cref="CurvePlottingModes.Staircase"/> with a hue-value of <see cref="Hue_Sens"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_Sens = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Sens);
  /// <summary>
  /// Brush for <see cref="CurvePlottingModes.ZForce"/> with a hue-value of <see cref="Hue_TimeZ"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_TimeZ = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_TimeZ);
  /// <summary>
  /// Brush for <see cref="CurvePlottingModes.VForce"/> with a hue-value of <see cref="Hue_TimeV"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_TimeV = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_TimeV);
  /// <summary>
  /// Brush for <see cref="CurvePlottingModes.Thermal"/> with a hue-value of <see cref="Hue_Thermal"/>
  /// </summary>
  internal static System.Windows.Media.Brush Base_Thermal = ColorHelpers.HueToBrush(CurvePlotterColors.Hue_Thermal);
  #endregion

  /// <summary>
  /// Field initializers run before this static constructor body, so every brush already exists when
  /// it is frozen here; a new brush field must also be frozen here, or it stays mutable and bound
  /// to the thread that first touched the class.
  /// </summary>
  static CurvePlotterColors() {
    // Freeze makes a brush read-only and usable from any thread, so plots drawn off the UI thread
    // can share it. Any later attempt to change a frozen brush's colour or opacity throws, so
    // callers needing a variant must clone it first.
    Base_Force.Freeze();
    Base_Roll.Freeze();
    Base_Raw.Freeze();
    Base_Sens.Freeze();
    // Base_TimeZ and Base_Raw come from equal HSV values (90/80/80), as do Base_TimeV and
    // Base_Roll (10/80/80), so those pairs draw in the same colour. The Hue_ fields stay
    // assignable, but changing one afterwards does not touch its already built brush.
    Base_TimeZ.Freeze();
    Base_TimeV.Freeze();
    Base_Thermal.Freeze();
  }
}
