/*
 * Code-behind for the lens pixel size measurement description view, plus a template selector that
 * picks a DataTemplate from the runtime type of the bound item.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for MeasureLensPixelSizeDescription.xaml
    /// </summary>
    public partial class MeasureLensPixelSizeDescription
    {
        public MeasureLensPixelSizeDescription()
        {
            InitializeComponent();
        }
    }

    internal class MeasureLensPixelSizeSelector : DataTemplateSelector
    {
        public DataTemplate LensSelectionTemplate { get; set; }
        public DataTemplate PropertyListTemplate { get; set; }
        public DataTemplate LensEditorTemplate { get; set; }

        /// <summary>
        /// The checks run in order. Any sequence of LensInfo gets the lens selection template, any
        /// sequence of QuantifiedValue gets the property list, and a LensEditor gets the editor.
        /// Anything else, null included, falls through to the base selector.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is IEnumerable<LensInfo>)
            {
                return LensSelectionTemplate;
            }

            if (item is IEnumerable<QuantifiedValue>)
            {
                return PropertyListTemplate;
            }

            if (item is LensEditor)
            {
                return LensEditorTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
