/*
 * Pairs each spectroscopy builder with a configuration by position and tracks which builder is
 * selected. The selected builder finds its pair, and that builder renders a graphical summary from
 * the paired configuration. SetConfig replaces a builder's configuration in place, then raises
 * change notifications so bindings re-read the selection and the summary.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telvanex.Shared.Spectroscopy;
using Telvanex.Shared.Units;

namespace Telvanex.Controls
{
    public class QuantifiedSpectroscopy : QuantifiedValue, INotifyPropertyChanged
    {
        public QuantifiedSpectroscopy(string title, IEnumerable<ISpectroscopyBuilder> bx, IEnumerable<SpectroscopyConfiguration> cx, bool isEditable, bool isControlAvailable = true)
        {
            // Builders and configurations are matched by index, so unequal counts are rejected
            // before any state is set. For example, two builders with three configurations throws.
            if(bx.Count() != cx.Count())
            {
                throw new System.ArgumentException("Number of builders does not match number of configurations");
            }
            this.Title = title;
            this.IsEditable = isEditable;
            this.SpectroscopyBuilders = bx;
            // An empty builder list leaves the selection null. GraphicalSummary then returns null,
            // and SelectedConfiguration throws.
            this.SelectedBuilder = bx.FirstOrDefault();
            this.IsControlAvailable = isControlAvailable;

            this.Configuration = new List<BuilderConfigPair>();
            for (int i = 0; i < bx.Count(); i++)
            {
                this.Configuration.Add(new BuilderConfigPair(bx.ElementAt(i), cx.ElementAt(i)));
            }
        }

        public override string Value { get; set; }
        public override string Title { get; protected set; }
        /// <summary>
        /// Error and the column indexer both return null, so no validation error is reported for
        /// the object or for any column.
        /// </summary>
        public override string Error => null;
        public override bool IsControlAvailable { get; set; }
        public override string this[string columnName] => null;
        public UIElement GraphicalSummary { 
            get { 
                if(SelectedBuilder == null)
                {
                    return null;
                }   
                var x = SelectedConfiguration;
                return x.Builder.GetGraphicalSummary(x.Config);
            }
        }
        public bool IsEditable { get; }
        public IEnumerable<ISpectroscopyBuilder> SpectroscopyBuilders { get; }
        public List<BuilderConfigPair> Configuration { get; }
        public ISpectroscopyBuilder SelectedBuilder { get; set; }
        public BuilderConfigPair SelectedConfiguration
        {
            get
            {
                if(SelectedBuilder == null)
                {
                    throw new System.ApplicationException("No spectroscopy configuration was selected");
                }
                // Builders are compared by reference. Single throws if the selected builder has no
                // pair, or if the same builder was passed in twice.
                return Configuration.Single(x => x.Builder == SelectedBuilder);
            }
        }
        public void SetConfig(ISpectroscopyBuilder b, SpectroscopyConfiguration c)
        {
            // This uses the same lookup as SelectedConfiguration, so an unknown or duplicated
            // builder throws before anything changes. The notifications fire even when b is not
            // the selected builder.
            Configuration.Single(x => x.Builder == b).Config = c;
            NotifyPropertyChanged(nameof(SelectedConfiguration));
            NotifyPropertyChanged(nameof(GraphicalSummary));
        }

        public class BuilderConfigPair
        {
            public BuilderConfigPair(ISpectroscopyBuilder builder, SpectroscopyConfiguration config)
            {
                Builder = builder;
                Config = config;
            }

            public ISpectroscopyBuilder Builder { get; }
            /// <summary>
            /// Config is settable so SetConfig can swap it without rebuilding the list, while
            /// Builder stays fixed as the lookup key.
            /// </summary>
            public SpectroscopyConfiguration Config { get; set; }
        }
    }
}
