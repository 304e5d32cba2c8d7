/*
 * A text run whose content and bindings come from its markup, loaded by InitializeComponent in the
 * constructor.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Telvanex.Controls
{
    public partial class CountdownText : Run
    {
        public CountdownText()
        {
            this.InitializeComponent();
        }
    }
}
