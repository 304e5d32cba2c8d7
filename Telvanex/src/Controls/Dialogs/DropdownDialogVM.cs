/*
 * Holds the state of a dialog that asks the user to pick one item from a dropdown, and raises
 * PropertyChanged so bound views refresh. The first list item is the starting selection. Selecting
 * it leaves IsValid false, so only a different item makes the choice valid. The enabled and
 * confirmed flags have no logic beyond notifying.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telvanex.Controls.Dialogs
{
    public class DropdownDialogVM<T> : INotifyPropertyChanged
    {
        private bool isItemConfirmed;
        private bool isValid;
        private T selectedItem;
        private bool isEnabled = true;

        public DropdownDialogVM(string headline, string displayMemberPath,
            List<T> comboboxItems)
        {
            // properties
            Headline = headline;
            DisplayMemberPath = displayMemberPath;
            // The items are copied into an ObservableCollection, so later changes to the passed
            // list do not reach the dropdown.
            ComboboxItems = new(comboboxItems);
            // With items A and B, this selects A and sets IsValid to false. With an empty list,
            // the selection stays default, no event fires and IsValid stays false.
            SelectedItem = comboboxItems.FirstOrDefault();
        }


        public bool IsDropdownEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                NotifyPropertyChanged(nameof(IsDropdownEnabled));
            }
        }

        public string Headline { get; }

        public System.Collections.ObjectModel.ObservableCollection<T> ComboboxItems { get; }

        public bool IsItemConfirmed
        {
            get => isItemConfirmed;
            set
            {
                isItemConfirmed = value;
                NotifyPropertyChanged(nameof(IsItemConfirmed));
            }
        }

        public bool IsValid
        {
            get => isValid;
            set
            {
                isValid = value;
                NotifyPropertyChanged(nameof(IsValid));
            }
        }

        public T SelectedItem
        {
            get => selectedItem;
            set
            {
                if (!Equals(selectedItem, value))
                {
                    selectedItem = value;
                    // Compares against whatever item is first in the collection at the moment of
                    // selection.
                    if (EqualityComparer<T>.Default
                        .Equals(selectedItem, ComboboxItems.FirstOrDefault()))
                        IsValid = false;
                    else
                        IsValid = true;
                    NotifyPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        public string DisplayMemberPath { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices
            .CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new(name));
        }

    }
}
