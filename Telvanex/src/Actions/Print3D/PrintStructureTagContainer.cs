namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Names used in print structure files (see <see cref="PrintStructureFileReader"/>).
    /// </summary>
    public static class PrintStructureTagContainer
    {
        public const string LayoutTag = "Layout";
        public const string CoordinateSystemTag = "CoordinateSystem";
        public const string NameOfStageCoordinateSystem = "Stage";
        public const string NameOfSubstrateCoordinateSystem = "Substrate";
        public const string StartPositionTag = "StartPos";
    }
}
