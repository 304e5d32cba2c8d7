/*
 * Opens a modal editor for the QuantifiedSpectroscopy bound to the element that invokes
 * ShowEditorCmd. One builder gets a SpectroscopyEditor, and several get a MultiSpectroscopyEditor
 * whose first selection is the editor matching SelectedBuilder, or else the first one. The dialog
 * runs on a thread-pool work item. When ShowDialog returns true, a new SpectroscopyConfiguration
 * is built from the chosen editor's SpecPhases and the previous UserSettingsInit, then stored with
 * SetConfig after SelectedBuilder is updated.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared.Spectroscopy;

namespace Telvanex.Controls
{
    /// <summary>
    /// Interaktionslogik für QuantifiedSpectroscopyControl.xaml
    /// </summary>
    public partial class QuantifiedSpectroscopyControl : UserControl
    {
        public QuantifiedSpectroscopyControl()
        {
            // The command is assigned before InitializeComponent so it is already set when the
            // XAML binds to it, because this property raises no change notification.
            ShowEditorCmd = new DelegateCommand(ShowEditor);

            InitializeComponent();
        }

        public System.Windows.Input.ICommand ShowEditorCmd { get; private set; }

        private void ShowEditor(object sender)
        {
            // The command parameter must be a FrameworkElement, and any other parameter is
            // ignored.
            if (!(sender is System.Windows.FrameworkElement el))
                return;

            // This direct cast throws InvalidCastException if DataContext holds another type.
            var quantifiedValue = (QuantifiedSpectroscopy)el.DataContext;

            // Only one of these two is assigned below, and the dialog callback checks which one is
            // non-null to choose between the single and multi save paths.
            SpectroscopyEditorVM editorVm = null;
            MultiSpectroscopyEditorVM editorVms = null;
            ContentControl editorControl;

            // With one builder, the Single() call below requires Configuration to hold exactly one
            // entry.
            if (quantifiedValue.SpectroscopyBuilders.Count()==1)
            {
                // Single spectroscopy

                var builderConfigPair = quantifiedValue.Configuration.Single();

                if (builderConfigPair.Builder == null)
                    return;

                // The editor gets Config.Copy() instead of the stored configuration, and the
                // stored one changes only through SetConfig after the dialog is accepted.
                editorVm = new SpectroscopyEditorVM(builderConfigPair.Builder, builderConfigPair.Config.Copy(), quantifiedValue.IsEditable);
                editorControl = new SpectroscopyEditor() { DataContext = editorVm };
            }
            else if (quantifiedValue.SpectroscopyBuilders.Count() > 1)
            {
                // Multi spectroscopy

                var editors = new System.Collections.Generic.List<SpectroscopyEditorVM>();

                SpectroscopyEditorVM selectedEditor = null;

                // Null builders are skipped, so there can be fewer editors than builders.
                foreach (var builderConfigPair in quantifiedValue.Configuration)
                {
                    if (builderConfigPair.Builder == null)
                        continue;

                    var editor = new SpectroscopyEditorVM(builderConfigPair.Builder, builderConfigPair.Config.Copy(), quantifiedValue.IsEditable);
                    editors.Add(editor);

                    // Marks the editor whose builder matches SelectedBuilder as the one selected
                    // when the dialog opens.
                    if (builderConfigPair.Builder == quantifiedValue.SelectedBuilder)
                    {
                        selectedEditor = editor;
                    }
                }

                // Default editor
                if(selectedEditor == null)
                {
                    // Falls back to the first editor when SelectedBuilder matches none of them,
                    // for example when it is null.
                    selectedEditor = editors.First();
                }

                editorVms = new MultiSpectroscopyEditorVM(editors, selectedEditor);
                editorControl = new MultiSpectroscopyEditor() { DataContext = editorVms };
            }
            else
            {
                // With zero builders, no dialog is shown.
                return;
            }

            var vm = new DefaultModalContentManager();

            // Because of the work item, ShowEditor returns at once and the writes to
            // quantifiedValue run on a pool thread.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // Edits are applied only on a true result, and otherwise the editor view models
                // are dropped.
                if (ModalDialogManager.GetInstance().ShowDialog(quantifiedValue.Title, editorControl, vm))
                {
                    if(editorVm != null)
                    {
                        // Single spectroscopy

                        var prevConfig = quantifiedValue.Configuration.Single(x => x.Builder == editorVm.Builder).Config;
                        // The new configuration pairs the edited SpecPhases with the
                        // UserSettingsInit of the configuration from before editing.
                        var config = new SpectroscopyConfiguration(editorVm.SpecPhases, prevConfig.UserSettingsInit);

                        // SelectedBuilder raises nothing, so it is set before SetConfig refreshes the summary.
                        quantifiedValue.SelectedBuilder = editorVm.Builder;
                        quantifiedValue.SetConfig(editorVm.Builder, config);
                    }
                    else if(editorVms != null)
                    {
                        // Multi spectroscopy

                        var selectedEditorVm = editorVms.SelectedEditor;
                        // Only the editor selected when the dialog closed is saved, and edits made
                        // in the other editors are dropped.
                        var prevConfig = quantifiedValue.Configuration.Single(x => x.Builder == selectedEditorVm.Builder).Config;
                        var config = new SpectroscopyConfiguration(selectedEditorVm.SpecPhases, prevConfig.UserSettingsInit);

                        // SelectedBuilder is set before SetConfig here, the same order as in the
                        // single case.
                        quantifiedValue.SelectedBuilder = editorVms.SelectedEditor.Builder;
                        quantifiedValue.SetConfig(selectedEditorVm.Builder, config);
                    }
                }
            });
        }
    }
}
