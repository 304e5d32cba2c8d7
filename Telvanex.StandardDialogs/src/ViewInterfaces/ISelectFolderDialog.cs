namespace Telvanex.ViewInterfaces
{
    /// <summary>
    /// A folder picker as a view model sees it; FileName holds the chosen folder.
    /// </summary>
    public interface ISelectFolderDialog
    {
        string Title { get; set; }
        string InitialDirectory { get; set; }
        string FileName { get; }
        bool ShowDialog();
    }
}
