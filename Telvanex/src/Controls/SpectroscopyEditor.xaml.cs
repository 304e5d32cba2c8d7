/*
 * Backs a phase editor. The view model copies the configured phases into an observable collection
 * and exposes commands that either add a phase, built by the ISpectroscopyBuilder from a chosen
 * descriptor, or remove one. Adding stops at five phases and reports this through ErrorMessage,
 * which a successful add or any removal clears. When the configuration supplies a user-settings
 * factory, each new phase gets its settings from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Telvanex.Base.Controls;
using Telvanex.Devices;
using Telvanex.Shared.Spectroscopy;
using Telvanex.Shared.Units;

namespace Telvanex.Controls
{
    public partial class SpectroscopyEditor
    {
        public SpectroscopyEditor()
        {
            InitializeComponent();
        }
    }

    public class SpectroscopyEditorVM : INotifyPropertyChanged, IErrorProvider
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private readonly Func<IEditorList<QuantifiedValue>> userSettingsInit;

        public SpectroscopyEditorVM(ISpectroscopyBuilder b, SpectroscopyConfiguration settings, bool isEditable)
        {
            Builder = b;
            IsEditable = isEditable;
            SpecPhases = new ObservableCollection<ISpectroscopyPhase>(settings);
            SpecTypes = b.GetPhaseTypes();
            // The command parameters are cast directly, so AddSpecCmd needs a
            // SpectroscopyPhaseDescriptor and RemoveSpecCmd needs an ISpectroscopyPhase.
            AddSpecCmd = new DelegateCommand(x => TryAddPhase((SpectroscopyPhaseDescriptor)x));
            RemoveSpecCmd = new DelegateCommand(x => RemovePhase((ISpectroscopyPhase)x));
            userSettingsInit = settings.UserSettingsInit;
        }

        public ISpectroscopyBuilder Builder { get; }
        public string Name => Builder.Name;
        public bool IsEditable { get; }
        public IEnumerable<SpectroscopyPhaseDescriptor> SpecTypes { get; }
        public ObservableCollection<ISpectroscopyPhase> SpecPhases { get; }

        public ICommand AddSpecCmd { get; }
        public ICommand RemoveSpecCmd { get; }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        private string errorMessage;

        public string ErrorMessage
        {
            get => errorMessage;
            // Also raises HasError, because HasError is computed from the message and has no
            // change notification of its own.
            private set {
                errorMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasError)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
        }

        private void TryAddPhase(SpectroscopyPhaseDescriptor phasedesc)
        {
            // With five phases already present, a sixth add is refused and the list stays
            // unchanged.
            if (SpecPhases.Count >= 5)
            {
                ErrorMessage = "Editor supports only up to five phases";
                return;
            }
            ErrorMessage = null;

            var newPhase = Builder.BuildInstance(phasedesc);
            if (userSettingsInit != null)
            {
                // The factory runs once for each added phase.
                newPhase.UserSettings = userSettingsInit();
            }
            SpecPhases.Add(newPhase);
        }

        private void RemovePhase(ISpectroscopyPhase phase)
        {
            SpecPhases.Remove(phase);
            ErrorMessage = null;
        }
    }
}
