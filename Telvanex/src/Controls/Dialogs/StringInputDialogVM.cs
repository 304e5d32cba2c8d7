/*
 * Validates a typed serial number and builds the string the dialog delivers on OK. Each assignment
 * to TextInput sets the OK enabled state, the text box background and FinalCERESSerialNumber
 * together. Empty text resets them. An unsigned integer gives "CERES" plus at least three digits.
 * Anything else turns the box red and clears the result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

// This is the ViewModel to go with the file StringInputDialog.xaml.cs.

namespace Telvanex.Controls.Dialogs
{
    public class StringInputDialogVM : IModalContentManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the last parse result; TryParse leaves 0 here when the text is not a number.
        /// </summary>
        private int inputInt;
        public bool ShowModalDialogTrue { get; } = true;
        public bool IsModalDialogFalseEnabled { get; } = true;

        private bool isModalDialogTrueEnabled;
        private string textInput = "";
        private string finalCERESSerialNumber = string.Empty;
        private Brush backgroundOfTextBox = Brushes.Transparent;

        /// <summary>
        /// Default 3. The property is bindable and notifies on change, so a host can change the
        /// allowed input length.
        /// </summary>
        private int maximumLength = 3;//This is the maximum length of the string input box..
        public StringInputDialogVM() //Construct the dialog.. 
        {
        }

        public string TextInput
        {
            get
            {
                return textInput;
            }
            set
            {
                textInput = value;
                int.TryParse(textInput, out inputInt);
                if(value == "")
                {
                    IsModalDialogTrueEnabled = false;
                    BackgroundOfTextBox = Brushes.Transparent;
                    FinalCERESSerialNumber = "";
                }
                else if(int.TryParse(textInput, out int parsedValue))
                {
                    // int.TryParse accepts a leading sign, so "+5" or "-5" would otherwise pass;
                    // they are rejected here.
                    if(textInput[0] == '+' || textInput[0] == '-')
                    {
                        BackgroundOfTextBox = Brushes.Red;
                        IsModalDialogTrueEnabled = false;
                        FinalCERESSerialNumber = "";
                        NotifyPropertyChanged();
                        return;
                    }
                    BackgroundOfTextBox = Brushes.Transparent;
                    IsModalDialogTrueEnabled = true;
                    // "D3" pads to at least three digits: "7" gives "CERES007" and "42" gives
                    // "CERES042". Longer numbers keep all their digits.
                    FinalCERESSerialNumber = "CERES" + inputInt.ToString("D3");//Formatting the string.. This is the final string that gets pasted after the ok button is clicked        
                }
                else
                {
                    BackgroundOfTextBox = Brushes.Red;
                    IsModalDialogTrueEnabled = false;
                    FinalCERESSerialNumber = "";
                }
                NotifyPropertyChanged();
            }
        }
        public string FinalCERESSerialNumber
        {
            set
            {
                finalCERESSerialNumber = value;
                NotifyPropertyChanged();
            }
            get => finalCERESSerialNumber;
        }
        public Brush BackgroundOfTextBox
        {
            set
            {
                backgroundOfTextBox = value; NotifyPropertyChanged();
            }
            get => backgroundOfTextBox;
        }//background color of the text box
        public int MaximumLength
        {
            set
            {
                maximumLength = value;
                NotifyPropertyChanged();
            }
            get => maximumLength;
        }//maximum length of the input
        /// <summary>
        /// Has no initializer, so it is false and the Cancel button is hidden;
        /// IsModalDialogTrueDefault below is also false.
        /// </summary>
        public bool ShowModalDialogFalse { get; }

        public bool IsModalDialogTrueEnabled
        {
            get => isModalDialogTrueEnabled;
            set
            {
                isModalDialogTrueEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsModalDialogTrueDefault { get; }

        public string ContentForModalDialogTrue => "OK";
        public string ContentForModalDialogFalse => "Cancel";

        public event Action<bool>? CloseRequested;
        public event PropertyChangedEventHandler? PropertyChanged;

        public void ModalDialogCancelled()
        {
            CloseRequested?.Invoke(false);
        }

        protected void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
