/*
 * A user control and a view model that list several spectroscopy editors and track one selected
 * editor. Settings exposes the phases of the selected editor, or an empty sequence when none is
 * selected.
 */
using Telvanex.Shared.Spectroscopy;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für MultiSpectroscopyEditor.xaml
    /// </summary>
    public partial class MultiSpectroscopyEditor : UserControl
    {
        public MultiSpectroscopyEditor()
        {
            InitializeComponent();
        }
        
    }

    public class MultiSpectroscopyEditorVM : INotifyPropertyChanged
    {
        private SpectroscopyEditorVM selectedEditor;

        public IEnumerable<SpectroscopyEditorVM> Editors { get; }
        
        public SpectroscopyEditorVM SelectedEditor
        {
            get { return selectedEditor; }
            // Raises notifications for both SelectedEditor and Settings, because Settings is
            // derived from the selection and has no setter. There is no equality check, so
            // assigning the same editor notifies again.
            set
            {
                selectedEditor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedEditor)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Settings)));
            }
        }

        public IEnumerable<ISpectroscopyPhase> Settings => SelectedEditor == null ? [] : SelectedEditor.SpecPhases;

        public MultiSpectroscopyEditorVM(IEnumerable<SpectroscopyEditorVM> editors, SpectroscopyEditorVM selected = null)
        {
            Editors = editors;
            SelectedEditor = selected;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
