using System.Windows.Controls;
using Telvanex.Shared.Data;

namespace Telvanex.Controls
{
    /// <summary>
    /// Detailed view of a stored cantilever info result; DataContext is a CantileverPresenterVM.
    /// </summary>
    public partial class CantileverPresenter : UserControl
    {
        public CantileverPresenter()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// The values of a CantileverInfo as shown; values that were not specified show as "-".
    /// </summary>
    public class CantileverPresenterVM
    {
        public CantileverPresenterVM(CantileverInfo info)
        {
            TypeName = info.TypeName;
            Length = info.Length.ToString();
            Width = info.Width.ToString();
            Sensitivity = info.Sensitivity?.ToString() ?? "-";
            SpringConstant = info.SpringConstant?.ToString() ?? "-";
            ContactType = info.ContactType.ToString();
        }

        public string TypeName { get; }
        public string Length { get; }
        public string Width { get; }
        public string Sensitivity { get; }
        public string SpringConstant { get; }
        public string ContactType { get; }
    }
}
