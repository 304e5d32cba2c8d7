/*
 * A user control defined entirely by its markup, which InitializeComponent loads in the
 * constructor; the code adds no behaviour.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace Telvanex.Controls
{
    public partial class DrawedMap : UserControl
    {
        public DrawedMap()
        {
            InitializeComponent();
        }
    }
}
