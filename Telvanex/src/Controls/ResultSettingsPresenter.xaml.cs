/*
 * Whenever the list's DataContext changes to a database result, fills the list with labelled,
 * quantified values from the result's stored settings, and hides the list when that result has no
 * settings.
 */
using Telvanex.Data;
using Telvanex.Data.Entities;
using Telvanex.Data.Results;
using Telvanex.Shared.Units;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    public partial class ResultSettingsPresenter : UserControl
    {
        public ResultSettingsPresenter()
        {
            InitializeComponent();
        }

        private void itemsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext that is not a DBResultWrapper, null included, leaves the previous
            // items and visibility as they were.
            if ((sender as ItemsControl)?.DataContext is not DBResultWrapper dbResultWrapper)
                return;

            if (dbResultWrapper.InnerResult.HasSettings)
            {
                // Settings load synchronously on the UI thread before they are read.
                dbResultWrapper.InnerResult.LoadSettings();
                var displayValues = ConvertSettingsToDisplayValues(dbResultWrapper.InnerResult.Settings);
                itemsControl.ItemsSource = displayValues;
                itemsControl.Visibility = Visibility.Visible;
            }
            else
            {
                itemsControl.Visibility = Visibility.Collapsed;
            }
        }

        private static IEnumerable<QuantifiedDisplayValue> ConvertSettingsToDisplayValues(IEnumerable<ResultSetting> settings)
        {
            // Each setting can expand into several string pairs, and each pair becomes one display
            // value; ToList evaluates the sequence once.
            return settings.SelectMany(MetaDataHelper.DeserializeStringTuple).Select(t => new QuantifiedDisplayValue(t.Item1, t.Item2)).ToList();
        }
    }
}
