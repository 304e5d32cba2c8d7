using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Tools
{
	// Base class for any tool with a button in the mediabar and an on/off state (toggle button)
	public abstract class ToolBarTool : ITool, INotifyPropertyChanged
	{
        private ICommand trigger;
        private Style customButtonStyle;
        private bool isIndependent;

        // get resources to avoid overwriting current
        private static ResourceDictionary LoadResources(string relativePath)
        {
            var resources = new ResourceDictionary
            {
                Source = new Uri(relativePath, UriKind.Relative)
            };

            return resources;
        }

		/// <summary>
		/// Name is what the console and ToolPool.TryGetTool match against, ordinally and
		/// case-sensitively.
		/// </summary>
		protected ToolBarTool(ToolPool toolManager, string name, string description, Canvas iconData, bool isIndependent = false)
		{
			ToolPool = toolManager;
			Name = name;
            Description = description;
			Icon = iconData;
			IsIndependent = isIndependent;
		}

		public Canvas Icon { get; }  // icon as canvas can contain multiple overlays

		public string Name { get; }

		public string Description { get; }

		/// <summary>
		/// The setter notifies only on an actual change, so bindings are not refreshed for the same
		/// command.
		/// </summary>
		public ICommand Trigger
		{
			get => trigger;
			protected set
			{
                if (Equals(trigger, value)) return;
                trigger = value;
                NotifyPropertyChanged();
            }
		}

        /// <summary>
        /// Same change-only notification as Trigger; instant-command tools leave this null.
        /// </summary>
        public Style CustomButtonStyle
        {
            get => customButtonStyle;
            protected set
            {
                if (Equals(customButtonStyle, value)) return;
                customButtonStyle = value;
                NotifyPropertyChanged();
            }
        }

        protected ToolPool ToolPool { get; }

		/// <summary>
		/// HideAllTools skips independent tools. The value is fixed at construction.
		/// </summary>
		public bool IsIndependent
		{
			get => isIndependent;
			private set => isIndependent = value;
		}


        #region Overrides of StackToolBase

        /// <summary>
        /// 	displaying the editor required to set the parameter
        /// </summary>
        /// <remarks>
        /// 	this is called by the StackToolManager to toggle the on/off button which are called to show/hide the editor
        /// </remarks>
        public abstract bool Show();

        /// <summary>
        /// hiding the editor
        /// </summary>
        /// <remarks>
        /// 	this is called by the StackToolManager to toggle the on/off button which are called to show/hide the editor
        /// </remarks>
        public abstract void Hide();
        #endregion

        // what to tell the world when our internal properties change
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // implement the INotifyPropertyChanged interface that "connects" the ViewModel with the View
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
