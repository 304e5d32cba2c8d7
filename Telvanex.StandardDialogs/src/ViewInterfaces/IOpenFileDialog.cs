namespace Telvanex.ViewInterfaces
{
    /// <summary>
    /// A file-open dialog as a view model sees it.
    /// </summary>
    public interface IOpenFileDialog
    {
        string Title { get; set; }
        string InitialDirectory { get; set; }
        string FileName { get; set; }
        string Filter { get; set; }
        bool? ShowDialog();
    }
}
