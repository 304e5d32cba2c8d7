using System;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Telvanex.Controls.Dialogs
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Static state shared by every box. Only one box at a time uses MessageBox and Result, and
        /// Lockname serializes the Show methods.
        /// </summary>
        private static CustomMessageBox MessageBox;
        /// <summary>
        /// The Show methods reset Result to No before each box, so closing that window without a
        /// button returns No.
        /// </summary>
        private static MessageBoxResult Result = MessageBoxResult.No;
        private static object Lockname = new object();
        private static bool WasStageReinitialized = false;

        public CustomMessageBox()
        {
            InitializeComponent();
        }


        #region [ Show message ]
        /// <summary>
        /// To show the message box with default caption and just text
        /// </summary>
        /// <param name="msg">Message to show in the message box details</param>
        /// <param name="mainText">Main message to show in the message box</param>
        /// <returns>MessageBoxResult to determine which button is tapped by the user</returns>
        public static MessageBoxResult Show(string msg, string mainText)
        {
            // msg becomes the details text and mainText the main message, with an empty caption
            // and only the OK button.
            return Show(string.Empty, msg, mainText, MessageBoxButton.OK, CustomMessageBoxImage.None);
        }

        /// <summary>
        /// To show the message box with caption and message
        /// </summary>
        /// <param name="caption">Message caption to show as heading</param>
        /// <param name="text">Message to show in the message box details</param>
        /// <param name="mainText">Main message to show in the message box</param>
        /// <returns>MessageBoxResult to determine which button is tapped by the user</returns>
        public static MessageBoxResult Show(string caption, string text, string mainText)
        {
            return Show(caption, text, mainText, MessageBoxButton.OK, CustomMessageBoxImage.None);
        }

        /// <summary>
        /// To show the message box with caption, message, and buttons
        /// </summary>
        /// <param name="caption">Message caption to show as heading</param>
        /// <param name="text">Message to show in the message box details</param>
        /// <param name="mainText">Main message to show in the message box</param>
        /// <param name="button">MessageBoxButton that need to be shown</param>
        /// <returns>MessageBoxResult to determine which button is tapped by the user</returns>
        public static MessageBoxResult Show(string caption, string text, string mainText, MessageBoxButton button)
        {
            return Show(caption, text, mainText, button, CustomMessageBoxImage.None);
        }

        /// <summary>
        /// To Show the message box with caption, message, button, and icon
        /// </summary>
        /// <param name="caption">Caption of the message box</param>
        /// <param name="text">Message to show in the message box details</param>
        /// <param name="mainText">Main message to show in the message box</param>
        /// <param name="button">MessageBoxButton that need to be shown</param>
        /// <param name="image">CustomMessageBoxImage that need to be shown</param>
        /// <returns>MessageBoxResult to determine which button is tapped by the user</returns>
        public static MessageBoxResult Show(string caption, string text, string mainText, MessageBoxButton button, CustomMessageBoxImage image, string content = "")
        {
            // ShowDialog blocks inside the lock, so a second caller waits until the first box is
            // closed.
            lock (Lockname)
            {
                MessageBox = new CustomMessageBox();
                Result = MessageBoxResult.No;
                MessageBox.txtMsg.Text = text;
                MessageBox.txtMainMsg.Text = mainText;
                MessageBox.MessageTitle.Text = caption;
                SetVisibilityOfButtons(button, content);
                SetImageOfMessageBox(image);
                MessageBox.ShowDialog();
            }

            return Result;
        }

        /// <summary>
        /// To Show the message box with caption, message, button, and icon
        /// </summary>
        /// <param name="caption">Caption of the message box</param>
        /// <param name="mainText">Main message to show in the message box</param>
        /// <param name="button">MessageBoxButton that need to be shown</param>
        /// <param name="image">CustomMessageBoxImage that need to be shown</param>
        /// <returns>MessageBoxResult to determine which button is tapped by the user</returns>
        public static MessageBoxResult Show(string caption, string mainText, MessageBoxButton button, CustomMessageBoxImage image, string content = "")
        {
            lock (Lockname)
            {
                MessageBox = new CustomMessageBox();
                MessageBox.txtMainMsg.Text = mainText;
                MessageBox.MessageTitle.Text = caption;
                SetVisibilityOfButtons(button, content);
                SetImageOfMessageBox(image);
                Result = MessageBoxResult.No;
                // This overload has no details text, so the expander is hidden.
                MessageBox.txtExpander.Visibility = Visibility.Collapsed;
                MessageBox.ShowDialog();
            }

            return Result;
        }

        /// <summary>
        /// Asks Yes/No to re-initialize the stage until action finishes without throwing or the
        /// user answers anything but Yes. Returns whether the last run succeeded. If another caller
        /// holds the lock, nothing is shown and the current flag is returned once the lock is free.
        /// </summary>
        public static bool ShowDialogUntilStageIsReinitialized(Action action)
        {
            try
            {
                if (Monitor.TryEnter(Lockname))
                {
                    // Reset for each run so the loop shows the prompt at least once.
                    WasStageReinitialized = false;
                    while (!WasStageReinitialized)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox = new CustomMessageBox();
                            MessageBox.txtMainMsg.Text = "Not all axes are initialized. Do you want the stage to be re-initialized ?";
                            MessageBox.MessageTitle.Text = "Error";
                            SetVisibilityOfButtons(MessageBoxButton.YesNo);
                            SetImageOfMessageBox(CustomMessageBoxImage.Error);
                            MessageBox.txtExpander.Visibility = Visibility.Collapsed;
                            Result = MessageBoxResult.No;
                            MessageBox.ShowDialog();
                        });

                        // Any answer other than Yes ends the loop, and the method returns false.
                        if (Result != MessageBoxResult.Yes)
                        {
                            break;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox = new CustomMessageBox();
                            MessageBox.txtMainMsg.Text = "Stage initialization is in progress !";
                            MessageBox.MessageTitle.Text = "Info";
                            SetVisibilityOfButtons(MessageBoxButton.OK);
                            SetImageOfMessageBox(CustomMessageBoxImage.Information);
                            MessageBox.txtExpander.Visibility = Visibility.Collapsed;
                            // OK is hidden so the progress box cannot be closed by a button until
                            // action ends.
                            MessageBox.btnOk.Visibility = Visibility.Collapsed;
                            // The work is queued before ShowDialog. The open dialog keeps the
                            // dispatcher running, so the worker's Invoke calls can update this
                            // box.
                            ThreadPool.QueueUserWorkItem((object o) =>
                            {
                                try
                                {
                                    action.Invoke();
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        MessageBox.txtMainMsg.Text = "The stage was initialized successfully !";
                                        MessageBox.btnOk.Visibility = Visibility.Visible;
                                    });
                                    // Read by the loop only after the user closes the success box.
                                    WasStageReinitialized = true;
                                }
                                catch (Exception ex)
                                {
                                    // On failure the flag stays false, so after OK the Yes/No
                                    // prompt is shown again.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        MessageBox.txtMainMsg.Text = $"The stage failed to initialize ! Error: {ex.Message}";
                                        MessageBox.btnOk.Visibility = Visibility.Visible;
                                    });
                                }
                            });
                            MessageBox.ShowDialog();
                        });
                    }
                }
                else
                {
                    // Waits in 300 ms steps until the lock is free. The loop ends only once
                    // TryEnter succeeds, so the finally block always exits a held lock.
                    do
                    {
                        Thread.Sleep(300);
                    }
                    while (!Monitor.TryEnter(Lockname));
                }
            }
            finally
            {
                Monitor.Exit(Lockname);
            }

            return WasStageReinitialized;
        }

        #endregion

        #region [ Helper Methods ]

        /// <summary>
        /// Private funtion to set the buttons in the message box
        /// </summary>
        /// <param name="button">MessageBoxButton that is to be shown</param>
        private static void SetVisibilityOfButtons(MessageBoxButton button, string content = "")
        {
            // Buttons without a case here stay visible as set in the XAML. content relabels OK
            // only for MessageBoxButton.OK. Focus goes to No or Cancel where one is present.
            switch (button)
            {
                case MessageBoxButton.OK:
                    MessageBox.btnCancel.Visibility = Visibility.Collapsed;
                    MessageBox.btnNo.Visibility = Visibility.Collapsed;
                    MessageBox.btnYes.Visibility = Visibility.Collapsed;

                    if (content != "")
                        MessageBox.btnOk.Content = content;

                    MessageBox.btnOk.Focus();
                    break;
                case MessageBoxButton.OKCancel:
                    MessageBox.btnNo.Visibility = Visibility.Collapsed;
                    MessageBox.btnYes.Visibility = Visibility.Collapsed;
                    MessageBox.btnCancel.Focus();
                    break;
                case MessageBoxButton.YesNo:
                    MessageBox.btnOk.Visibility = Visibility.Collapsed;
                    MessageBox.btnCancel.Visibility = Visibility.Collapsed;
                    MessageBox.btnNo.Focus();
                    break;
                case MessageBoxButton.YesNoCancel:
                    MessageBox.btnOk.Visibility = Visibility.Collapsed;
                    MessageBox.btnCancel.Focus();
                    break;
            }
        }

        /// <summary>
        /// Private funtion to set to icon in the message box
        /// </summary>
        /// <param name="image">CustomMessageBoxImage that need to be shown</param>
        private static void SetImageOfMessageBox(CustomMessageBoxImage image)
        {
            // Any value without its own case, including None, hides the image.
            switch (image)
            {
                case CustomMessageBoxImage.Warning:
                    MessageBox.SetImage($"Warning.png");
                    break;
                case CustomMessageBoxImage.Question:
                    MessageBox.SetImage($"Question.png");
                    break;
                case CustomMessageBoxImage.Information:
                    MessageBox.SetImage($"Information.png");
                    break;
                case CustomMessageBoxImage.Error:
                    MessageBox.SetImage($"Error.png");
                    break;
                default:
                    MessageBox.img.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        #endregion

        #region [ Button Events ]

        /// <summary>
        /// Stores the pressed button in the static Result, then closes the current box and clears
        /// the static reference.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnOk)
            {
                Result = MessageBoxResult.OK;
            }
            else if (sender == btnYes)
            {
                Result = MessageBoxResult.Yes;
            }
            else if (sender == btnNo)
            {
                Result = MessageBoxResult.No;
            }
            else if (sender == btnCancel)
            {
                Result = MessageBoxResult.Cancel;
            }
            else
            {
                Result = MessageBoxResult.None;
            }

            MessageBox.Close();
            MessageBox = null;
        }
        #endregion

        /// <summary>
        /// Private wrapper function to set the image in the message box
        /// </summary>
        /// <param name="imageName">Image name that need to be shown in the image control</param>
        private void SetImage(string imageName)
        {
            Uri imagePath = new Uri(string.Format("pack://application:,,,/Telvanex;component/src/Assets/Images/{0}", imageName), UriKind.Absolute);
            img.Source = new BitmapImage(imagePath);
        }
    }
}
