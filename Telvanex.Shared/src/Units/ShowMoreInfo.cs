/*
 * Bindable item that pairs a displayed text with an optional command and an availability flag.
 * Setting Value or IsControlAvailable raises PropertyChanged with the property's name, which
 * CallerMemberName supplies to NotifyPropertyChanged. The constructor writes the fields directly
 * and raises nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Telvanex.Shared.Units;

public class ShowMoreInfo : INotifyPropertyChanged
{
    private ICommand command;
    private string vrednost = "";
    private bool isControlAvailable = true;

    public ShowMoreInfo(string value, ICommand cmd = null, bool isControlAvailable = true)
    {
        this.vrednost = value;
        this.command = cmd;
        this.isControlAvailable = isControlAvailable;

    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertName));
    }

    public string Value
    {
        get
        {
            return vrednost;
        }
        set
        {
            vrednost = value;
            NotifyPropertyChanged();
        }
    }

    public ICommand Command
    {
        get
        {
            return command;
        }
        // Replacing the command raises no change notification, so a view bound earlier keeps the
        // command it already read.
        set
        {
            command = value;
        }
    }

    public bool IsControlAvailable
    {
        get
        {
            return isControlAvailable;
        }
        set
        {
            isControlAvailable = value;
            NotifyPropertyChanged();
        }
    }
}
