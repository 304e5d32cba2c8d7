namespace Telvanex.ViewInterfaces
{
    /// <summary>
    /// A file-save dialog as a view model sees it.
    /// </summary>
    public interface ISaveFileDialog
    {
        string Title { get; set; }
        string InitialDirectory { get; set; }
        string FileName { get; set; }
        string Filter { get; set; }
        bool? ShowDialog();
    }
}
