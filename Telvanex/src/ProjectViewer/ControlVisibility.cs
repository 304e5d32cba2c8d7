namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// None is 0 and the default. Flags of the plot controls shown: Visible shows time and force
    /// controls, CollapsedForce only the time controls.
    /// </summary>
    [System.Flags]
    public enum ControlVisibility
    {
        None,
        Time,
        Force,
        Visible = Time | Force,
        CollapsedForce = Time
    }
}
