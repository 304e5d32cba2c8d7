/*
 * An interactive step that shows plain text followed by a clickable link. The step can be repeated
 * and shows an OK button. The view gets this action as its DataContext and binds to the three text
 * properties and to MyCommand, which opens the stored url.
 */
using System.Windows.Input;
using System.Windows.Controls;
using Telvanex.Worktable;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Telvanex.Actions
{
    public class TextWithLinkAction : InteractiveAction, INotifyPropertyChanged
    {
        private string notClickableText;
        private string clickableText;
        private string url;

        /// <summary>
        /// Bound by the view to the link; it runs ExecuteMethod.
        /// </summary>
        public ICommand MyCommand { get; set; }

            public TextWithLinkAction(string name, string text, string clickableText, string url) : base
            (name)
        {
            IsRepeatable = true;
            ShowOkButton = true;

            // The setters raise change notifications, so assigning through the properties here
            // keeps any bound view up to date.
            NotClickableText = text;
            ClickableText = clickableText;
            Url = url;

            MyCommand = new Base.Commands.DelegateCmd(ExecuteMethod);
        }


        private bool canExecuteMethod(object parameter)
        {
                return true;
        }

        private void ExecuteMethod(object parameter)
        {
            // Passes the url as an argument to explorer.exe, which opens it with the system's
            // default handler.
            Process.Start("explorer.exe", url);
        }

        public string NotClickableText
        {
            get { return notClickableText; }
            set
            {
                notClickableText = value;
                this.NotifyPropertyChanged("NotClickableText");
            }
        }

        public string ClickableText
        {
            get { return clickableText; }
            set
            {
                clickableText = value;
                this.NotifyPropertyChanged("ClickableText");
            }
        }

        public string Url
        {
            get { return url; }
            set
            {
                url = value;
                this.NotifyPropertyChanged("Url");
            }
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            // A new view is built each time the UI is prepared, and its DataContext is set to this
            // action so that its bindings resolve here.
            TextWithLinkActionDescription description = new TextWithLinkActionDescription();
            description.DataContext = this;
            this.Description = description;
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
        }

        protected override void ResetUI(Environment e)
        {
            base.ResetUI(e);
        }
    }
}
