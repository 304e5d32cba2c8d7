using System.Windows;

namespace Telvanex.Tools
{
    /// <summary>
    /// Interface for a Tool. A Tool is a special TelvaNex component that can be displayed in Floating Windows or dockable windows (to be done).
    /// </summary>
    public interface ITool
    {		
		/// <summary>
		/// Name of the tool. Currently used to initialize the title.
		/// </summary>
		string Name { get; }

        /// <summary>
        /// Specifies the visibility of the tool. For normal tools this property should always be true.
        /// </summary>
        bool IsIndependent { get; }

        /// <summary>
        /// Shows the tool.
        /// </summary>
        bool Show();

        /// <summary>
        /// Hides the tool.
        /// </summary>
        void Hide();
    }
}
