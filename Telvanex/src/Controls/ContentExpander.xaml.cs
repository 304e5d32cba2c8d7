/*
 * A WPF headered content control that loads its markup-defined parts in the constructor and
 * exposes a bindable IsExpanded flag; nothing in this code sets the flag, so expansion comes from
 * bindings, setters or the markup.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    public partial class ContentExpander : HeaderedContentControl
    {
        /// <summary>
        /// Registered with a default of false, so a new expander starts collapsed until something
        /// sets it.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded",
                                                                                                   typeof (bool),
                                                                                                   typeof (
                                                                                                       ContentExpander),
                                                                                                   new PropertyMetadata
                                                                                                       (false));

        public ContentExpander()
        {
            this.InitializeComponent();
        }

        public bool IsExpanded
        {
            get { return (bool) GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }
    }
}
