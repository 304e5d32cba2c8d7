namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// A plotted curve: what it is (static) and what is drawn of it now (dynamic).
    /// </summary>
    public class CurveInfo
    {
        public StaticInfo StaticInfo { get; set; } = new StaticInfo();

        public DynamicInfo DynamicInfo { get; set; } = new DynamicInfo();
    }
}
