/*
 * Runs once before the application starts. It copies the starting thread's culture to the defaults
 * for new threads and to the WPF element language, so bound values are formatted by that culture.
 * It also keeps tooltips open.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telvanex.PlateEditor.Properties;

namespace Telvanex.PlateEditor;

public partial class App : Application
{
    static App()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        // Without this override, WPF elements format with en-US whatever the thread culture is.
        var meta = new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag));
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), meta);

        // int.MaxValue milliseconds keeps a tooltip shown until the pointer leaves.
        var tip = new FrameworkPropertyMetadata(int.MaxValue);
        ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), tip);
    }
}
