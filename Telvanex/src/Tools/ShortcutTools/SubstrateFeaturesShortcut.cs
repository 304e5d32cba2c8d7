/*
 * Shortcut panel that loads substrate features (markers, pads and dotmarks) from a CSV file and
 * moves the stage so the top camera views a selected one. BtnLoad_Click reads the file's lines and
 * passes them through the shared ShareFileDataForSubstrateFeatures delegate, to which the
 * constructor subscribes LoadFileDataIntoComboboxes. That method checks the header, parses rows
 * into three lists and fills the matching combo boxes. Each list and its combo box share indexes,
 * so the view buttons find the chosen entry by SelectedIndex. CreateControl must run before a file
 * is loaded or IsShortcutEnabled is called, since both use the controls it builds.
 */
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.ShortcutTools
{
    public class SubstrateFeaturesShortcut : BaseShortcut, IShortcutTool
    {
        private readonly ToolPool ToolPool;
        private readonly SettingsHandler SettingsHandler;
        private readonly Worktable.Worktable Worktable;
        private readonly InstrumentController.InstrumentController InstrumentController;

        /// <summary>
        /// Each feature kind has a button, a combo box and a list; after a load the combo box holds
        /// one label per list entry in the same order, so a combo index is also a list index.
        /// </summary>
        private Button _BtnMoveToMarker;
        private ComboBox _ListOfMarkersComboBox;
        private List<Tuple<String, Pos2D>> _ListOfMarkers;

        private Button _BtnMoveToPad;
        private ComboBox _ListOfPadsComboBox;
        private List<Tuple<String, Pos2D>> _ListOfPads;

        private Button _BtnMoveToDotmark;
        private ComboBox _ListOfDotmarksComboBox;
        private List<Tuple<String, Pos2D>> _ListOfDotmarks;

        /// <summary>
        /// Carries the delegate through which loaded file lines reach LoadFileDataIntoComboboxes.
        /// </summary>
        private FunctionsToShareBetweenComponents sharedFunctions;
        /// <summary>
        /// Outer panel built by CreateControl; IsShortcutEnabled toggles it, which also disables
        /// every control inside.
        /// </summary>
        private DockPanel mainPanel;

        // Header row a user is expected to place in the csv.
        public static readonly String[] ExpectedColumnHeader = { "feature", "id", "x", "y" };

        public SubstrateFeaturesShortcut(ToolPool toolPool, SettingsHandler settingsHandler, Worktable.Worktable worktable,
                                         InstrumentController.InstrumentController instrumentController, FunctionsToShareBetweenComponents sharedFunctions) : base()
        {
            ToolPool = toolPool;
            SettingsHandler = settingsHandler;
            Worktable = worktable;
            InstrumentController = instrumentController;

            _ListOfMarkers = new List<Tuple<String, Pos2D>>();
            _ListOfPads = new List<Tuple<String, Pos2D>>();
            _ListOfDotmarks = new List<Tuple<String, Pos2D>>();

            this.sharedFunctions = sharedFunctions;
            // Lines reach this shortcut only through the shared delegate, so every other
            // subscriber to it receives the same lines too.
            this.sharedFunctions.ShareFileDataForSubstrateFeatures += LoadFileDataIntoComboboxes;
        }

        public void ExecuteOnFirstOpening()
        {
        }

        private Object CreateLoadFileToolTip(String text)
        {
            ToolTip toolTip = new ToolTip();
            StackPanel panel = new StackPanel() { Orientation = Orientation.Vertical };
            panel.Children.Add(CreateToolTipLine(text));
            toolTip.Content = panel;
            return toolTip;
        }

        private Object CreateMoveToMarkerToolTip()
        {
            ToolTip toolTip = new ToolTip();
            StackPanel panel = new StackPanel() { Orientation = Orientation.Vertical };
            panel.Children.Add(CreateToolTipLine("1. Switch to top camera"));
            panel.Children.Add(CreateToolTipLine("2. Move the top camera to the selected marker"));
            panel.Children.Add(CreateToolTipLine("3. Update the 'set X' and 'set Y' coordinates in the stage tool"));
            toolTip.Content = panel;
            return toolTip;
        }

        private Object CreateMoveToPadToolTip()
        {
            ToolTip toolTip = new ToolTip();
            StackPanel panel = new StackPanel() { Orientation = Orientation.Vertical };
            panel.Children.Add(CreateToolTipLine("1. Switch to top camera"));
            panel.Children.Add(CreateToolTipLine("2. Move the top camera to the selected pad"));
            toolTip.Content = panel;
            return toolTip;
        }

        /// <summary>
        /// The dotmark steps stop at the move, matching BtnMoveToDotmark_Click, which does not
        /// write the stage tool's X and Y inputs.
        /// </summary>
        private Object CreateMoveToDotmarkToolTip()
        {
            ToolTip toolTip = new ToolTip();
            StackPanel panel = new StackPanel() { Orientation = Orientation.Vertical };
            panel.Children.Add(CreateToolTipLine("1. Switch to top camera"));
            panel.Children.Add(CreateToolTipLine("2. Move the top camera to the selected dotmark"));
            toolTip.Content = panel;
            return toolTip;
        }

        /// <summary>
        /// Builds a fixed-width, left-docked view button that starts disabled;
        /// LoadFileDataIntoComboboxes enables it only once its list has entries.
        /// </summary>
        private Button CreateBtn(String content, RoutedEventHandler handler)
        {
            Button btn = new Button()
            {
                Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 0, 4, 0),
                Width = 120
            };
            btn.Click += handler;
            btn.IsEnabled = false;
            DockPanel.SetDock(btn, Dock.Left);
            return btn;
        }

        /// <summary>
        /// Builds a disabled combo box holding a selected '-' placeholder, which PopulateComboBox
        /// replaces on the first valid load. As the last child of its DockPanel it fills the width
        /// the button leaves.
        /// </summary>
        private ComboBox CreateComboBox()
        {
            ComboBox cmbBox = new ComboBox() { Items = { "-" } };
            cmbBox.SelectedIndex = 0;
            cmbBox.IsEnabled = false;
            DockPanel.SetDock(cmbBox, Dock.Right);
            return cmbBox;
        }

        /// <summary>
        /// Builds the load button and three rows, each a view button beside its combo box, and
        /// assigns the button, combo box and mainPanel fields that the load and enable code depend
        /// on.
        /// </summary>
        public UIElement CreateControl()
        {
            Button btnLoadSubstrateFeatures = CreateShortcutButton("Load Substrate Features...");
            btnLoadSubstrateFeatures.Click += this.BtnLoad_Click;
            btnLoadSubstrateFeatures.ToolTip = CreateLoadFileToolTip("<no file loaded>");
            btnLoadSubstrateFeatures.HorizontalAlignment = HorizontalAlignment.Stretch;
            btnLoadSubstrateFeatures.HorizontalContentAlignment = HorizontalAlignment.Center;

            DockPanel markerDockPanel = new DockPanel();
            _BtnMoveToMarker = CreateBtn("View Marker", this.BtnMoveToMarker_Click);
            _BtnMoveToMarker.ToolTip = CreateMoveToMarkerToolTip();
            markerDockPanel.Children.Add(_BtnMoveToMarker);
            _ListOfMarkersComboBox = CreateComboBox();
            markerDockPanel.Children.Add(_ListOfMarkersComboBox);

            DockPanel padDockPanel = new DockPanel();
            _BtnMoveToPad = CreateBtn("View Pad", this.BtnMoveToPad_Click);
            _BtnMoveToPad.ToolTip = CreateMoveToPadToolTip();
            padDockPanel.Children.Add(_BtnMoveToPad);
            _ListOfPadsComboBox = CreateComboBox();
            padDockPanel.Children.Add(_ListOfPadsComboBox);

            DockPanel dotmarkPanel = new DockPanel();
            _BtnMoveToDotmark = CreateBtn("View Dotmark", this.BtnMoveToDotmark_Click);
            _BtnMoveToDotmark.ToolTip = CreateMoveToDotmarkToolTip();
            dotmarkPanel.Children.Add(_BtnMoveToDotmark);
            _ListOfDotmarksComboBox = CreateComboBox();
            dotmarkPanel.Children.Add(_ListOfDotmarksComboBox);

            mainPanel = CreateDockPanel();
            DockChildControl(mainPanel, btnLoadSubstrateFeatures);
            DockChildControl(mainPanel, markerDockPanel);
            DockChildControl(mainPanel, padDockPanel);
            DockChildControl(mainPanel, dotmarkPanel);
            return (UIElement)mainPanel;
        }

        /// <summary>
        /// The combo index is a valid list index because this button is enabled only for a
        /// non-empty list filled in combo order. It switches to the top camera, initialises stage
        /// control before moving, then copies the marker's micrometre coordinates into the stage
        /// tool's second X and Y inputs.
        /// </summary>
        private void BtnMoveToMarker_Click(object sender, RoutedEventArgs e)
        {
            Pos2D position = this._ListOfMarkers[this._ListOfMarkersComboBox.SelectedIndex].Item2;
            this.InstrumentController.ToCam(CameraPositions.Top);
            StageControlTool toolIfAvailable;
            this.ToolPool.TryGetTool(out toolIfAvailable);
            toolIfAvailable.StageControlVM.InitStageControl();
            toolIfAvailable.StageControlVM.MoveToSubstrateCoordinate(position);
            toolIfAvailable.StageControlVM.XAxisInput2 = position.X.ToMicrometer().ToString();
            toolIfAvailable.StageControlVM.YAxisInput2 = position.Y.ToMicrometer().ToString();
        }

        private void BtnMoveToPad_Click(object sender, RoutedEventArgs e)
        {
            Pos2D position = this._ListOfPads[this._ListOfPadsComboBox.SelectedIndex].Item2;
            this.InstrumentController.ToCam(CameraPositions.Top);
            StageControlTool toolIfAvailable;
            this.ToolPool.TryGetTool(out toolIfAvailable);
            toolIfAvailable.StageControlVM.InitStageControl();
            toolIfAvailable.StageControlVM.MoveToSubstrateCoordinate(position);
            toolIfAvailable.StageControlVM.XAxisInput2 = position.X.ToMicrometer().ToString();
            toolIfAvailable.StageControlVM.YAxisInput2 = position.Y.ToMicrometer().ToString();
        }

        /// <summary>
        /// Same steps as the marker button, but the stage tool's X and Y inputs are left unchanged.
        /// </summary>
        private void BtnMoveToDotmark_Click(object sender, RoutedEventArgs e)
        {
            Pos2D position = this._ListOfDotmarks[this._ListOfDotmarksComboBox.SelectedIndex].Item2;
            this.InstrumentController.ToCam(CameraPositions.Top);
            StageControlTool toolIfAvailable;
            this.ToolPool.TryGetTool(out toolIfAvailable);
            toolIfAvailable.StageControlVM.InitStageControl();
            toolIfAvailable.StageControlVM.MoveToSubstrateCoordinate(position);
        }

        /// <summary>
        /// Replaces all items, including the '-' placeholder, with one label per entry in list
        /// order so indexes stay aligned, then selects the first and enables the box even for an
        /// empty list. Micrometres are rounded to whole numbers: 'M3' at x 1250.4, y -40.6 shows as
        /// 'M3 (1250,-41)'.
        /// </summary>
        private void PopulateComboBox(ComboBox destination, List<Tuple<String, Pos2D>> source)
        {
            destination.Items.Clear();
            foreach (Tuple<String, Pos2D> tuple in source)
            {
                Pos2D pos = tuple.Item2;
                string str = tuple.Item1 + " (" + pos.X.ToMicrometer().ToString("0") + "," + pos.Y.ToMicrometer().ToString("0") + ")";
                destination.Items.Add(str);
            }
            destination.SelectedIndex = 0;
            destination.IsEnabled = true;
        }

        /// <summary>
        /// Accepts a line only if, after stripping leading U+FEFF characters, it splits on commas
        /// into exactly four fields that match the expected header in order, ignoring surrounding
        /// spaces and case. ' Feature, ID ,x,Y' passes; 'feature,id,x,y,z' (five fields) and a null
        /// or blank line fail.
        /// </summary>
        public static bool IsFeaturesHeader(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var fields = line.TrimStart('\uFEFF').Split(',');
            if (fields.Length != ExpectedColumnHeader.Length)
            {
                return false;
            }

            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].Trim().ToLowerInvariant() != ExpectedColumnHeader[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clearing all three lists makes a valid load replace earlier features instead of adding
        /// to them; the combo boxes are refreshed separately.
        /// </summary>
        private void ClearLoadedFeatures()
        {
            _ListOfMarkers.Clear();
            _ListOfPads.Clear();
            _ListOfDotmarks.Clear();
        }

        /// <summary>
        /// Only a valid header on the first line clears the old features and reads the later lines.
        /// A row counts only with exactly four comma-separated fields and numeric x and y; its kind
        /// is compared case-insensitively after trimming, and rows of any other kind are dropped
        /// silently.
        /// </summary>
        private void LoadFileDataIntoComboboxes(string[] fileData, Worktable.Worktable worktable)
        {
            if (fileData.Length > 0 && IsFeaturesHeader(fileData[0]))
            {
                ClearLoadedFeatures();
                for (int i = 1; i < fileData.Length; i++)
                {
                    string[] parts = fileData[i].Split(',');
                    // A row with a field count other than four never reaches the parse, because
                    // the length check short-circuits, and it then matches no branch below, so it
                    // is dropped.
                    double x = 0, y = 0;
                    // A row whose x or y is not a number is skipped. Decimals use a dot.
                    if (parts.Length == 4 && !(double.TryParse(parts[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x) && double.TryParse(parts[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y)))
                    {
                        continue;
                    }
                    if (parts.Length == 4 && parts[0].ToLower().Trim() == "marker")
                    {
                        // The id gets a kind letter prefix and is not trimmed; x and y are
                        // micrometres in this shortcut's Worktable stage coordinates.
                        // 'Marker,7,100.5,-20' becomes 'M7' at (100.5, -20).
                        _ListOfMarkers.Add(new Tuple<String, Pos2D>("M" + parts[1], new Pos2D(Length.FromMicrometer(x), Length.FromMicrometer(y), Worktable.StageCoordinates)));
                    }
                    else if (parts.Length == 4 && parts[0].ToLower().Trim() == "pad")
                    {
                        _ListOfPads.Add(new Tuple<String, Pos2D>("P" + parts[1], new Pos2D(Length.FromMicrometer(x), Length.FromMicrometer(y), Worktable.StageCoordinates)));
                    }
                    else if (parts.Length == 4 && parts[0].ToLower().Trim() == "dotmark")
                    {
                        _ListOfDotmarks.Add(new Tuple<String, Pos2D>("D" + parts[1], new Pos2D(Length.FromMicrometer(x), Length.FromMicrometer(y), Worktable.StageCoordinates)));
                    }
                }

                // All three combo boxes are refreshed, even for a kind with no rows, and each view
                // button is enabled only when its list has at least one entry.
                PopulateComboBox(_ListOfMarkersComboBox, _ListOfMarkers);
                _BtnMoveToMarker.IsEnabled = _ListOfMarkers.Count > 0;
                PopulateComboBox(_ListOfPadsComboBox, _ListOfPads);
                _BtnMoveToPad.IsEnabled = _ListOfPads.Count > 0;
                PopulateComboBox(_ListOfDotmarksComboBox, _ListOfDotmarks);
                _BtnMoveToDotmark.IsEnabled = _ListOfDotmarks.Count > 0;
            }
            else
            {
                // Not a features file - the existing lists are left intact.
                string found = fileData.Length > 0 ? fileData[0].Trim() : "(the file is empty)";
                // Dispatcher.Invoke shows the warning on the UI thread whichever thread invoked
                // the delegate; the message quotes the trimmed first line or says the file is
                // empty.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Telvanex.Controls.Dialogs.CustomMessageBox.Show("Substrate features file not loaded",
                        "Found instead: " + found,
                        "The first line must be '" + String.Join(",", ExpectedColumnHeader) + "'. Nothing was loaded.",
                        MessageBoxButton.OK,
                        Telvanex.Controls.Dialogs.CustomMessageBoxImage.Warning,
                        "");
                });
            }
        }

        /// <summary>
        /// Lets the user pick one existing file, starting in the folder kept in the instrument
        /// settings, and passes its lines on through the shared delegate.
        /// </summary>
        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog()
            {
                DefaultExt = "",
                Filter = "Substrate Features (*.csv)|*.csv|All files (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = true,
                InitialDirectory = SettingsHandler.InstrumentSettings.LocationsInFileSystemSettings.PrinterLoadPrintFilesPath
            };

            System.Windows.Forms.DialogResult result = dlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The chosen folder goes back into the same setting so the next dialog opens
                // there; this and the tooltip change happen before the file is read.
                this.SettingsHandler.InstrumentSettings.LocationsInFileSystemSettings.PrinterLoadPrintFilesPath = Path.GetDirectoryName(dlg.FileName);
                ((Button)sender).ToolTip = CreateLoadFileToolTip(Path.GetFileName(dlg.FileName));
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(dlg.FileName);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Telvanex.Controls.Dialogs.CustomMessageBox.Show("Substrate features file not loaded",
                        "The file could not be read",
                        ex.Message,
                        MessageBoxButton.OK,
                        Telvanex.Controls.Dialogs.CustomMessageBoxImage.Warning,
                        "");
                    return;
                }
                sharedFunctions.ShareFileDataForSubstrateFeatures(lines, Worktable);
            }
        }
        /// <summary>
        /// mainPanel is assigned only in CreateControl, which must therefore have run before this
        /// is called.
        /// </summary>
        public override void IsShortcutEnabled(bool isEnabled)
        {
            mainPanel.IsEnabled = isEnabled;
        }
    }
}
