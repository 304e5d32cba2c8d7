/*
 * Implements IViewFactory for the view layer; each CreateOpenFileDialog call returns a new
 * OpenFileDialog instance.
 */
using Telvanex.FirmwareUpdater.ViewModel;
using Telvanex.StandardDialogs;
using Telvanex.ViewInterfaces;

namespace Telvanex.FirmwareUpdater.View;

public class ViewFactory : IViewFactory
{
    public IOpenFileDialog CreateOpenFileDialog() { return new OpenFileDialog(); }
}
