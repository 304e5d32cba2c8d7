using Telvanex.Shared.Units;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Translation and rotation the operator applies to print jobs (and their overlay). The job is
    /// turned by RotationAngle around (RotationCenterX, RotationCenterY) and shifted by the translation.
    /// </summary>
    public class TransformationBoxVM
    {
        public QuantifiedValueLength TranslationX { get; } = new QuantifiedValueLength("Translation X", Length.Zero);

        public QuantifiedValueLength TranslationY { get; } = new QuantifiedValueLength("Translation Y", Length.Zero);

        public QuantifiedValueLength RotationCenterX { get; } = new QuantifiedValueLength("Rotation center X", Length.Zero);

        public QuantifiedValueLength RotationCenterY { get; } = new QuantifiedValueLength("Rotation center Y", Length.Zero);

        public QuantifiedValueAngle RotationAngle { get; } = new QuantifiedValueAngle("Rotation angle", Angle.FromDegrees(0));

        public void ResetRotation()
        {
            RotationAngle.QuantifiedValue = Angle.FromDegrees(0);
            RotationCenterX.QuantifiedValue = Length.Zero;
            RotationCenterY.QuantifiedValue = Length.Zero;
        }

        public void ResetTranslation(object parameter)
        {
            TranslationX.QuantifiedValue = Length.Zero;
            TranslationY.QuantifiedValue = Length.Zero;
        }
    }
}
