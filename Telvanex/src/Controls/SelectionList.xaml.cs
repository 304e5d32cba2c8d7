/*
 * Shows either the list of available scripts or the active script, by putting a ScriptsVM or a
 * ScriptVM into SelectedContent for the markup to present. It follows a ScriptManagerVM taken from
 * the DataContext. A change of Scripts refreshes the list, and a change of ActiveScript shows and
 * activates that script and subscribes to its unload request. Unloading, whether from a button or
 * requested by the script, returns to the list. Separately, item elements subscribe to SizeChanged
 * so that their expander grid animates its height towards the presenter's desired height;
 * sizeChangedRegistrations records these subscriptions so they can be removed on unload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using Telvanex.Actions;

namespace Telvanex.Controls
{
    /// <summary>
    /// Provides a selection list for scripts
    /// </summary>
    public partial class SelectionList
    {
        public static DependencyProperty SelectedContentProperty = DependencyProperty.Register("SelectedContent", typeof(object), typeof(SelectionList));
        private ScriptManagerVM svm;
        /// <summary>
        /// Remembered so that the UnloadRequested handler can be detached from a script once
        /// another script becomes active.
        /// </summary>
        private ScriptVM previousActiveScript;
        /// <summary>
        /// Presenter elements currently subscribed to OnSizeChanged; the set stops an element from
        /// being subscribed twice.
        /// </summary>
        private readonly HashSet<FrameworkElement> sizeChangedRegistrations = new HashSet<FrameworkElement>();

        /// <summary>
        /// Creates a selection list
        /// </summary>
        public SelectionList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or Sets the selected (or default) action
        /// </summary>
        public object SelectedContent
        {
            get { return GetValue(SelectedContentProperty); }
            set { SetValue(SelectedContentProperty, value); }
        }

        /// <summary>
        /// Initializes the selection list when its dataContext is set
        /// </summary>
        /// <param name="a">object that raised the event</param>
        /// <param name="e">event arguments from the DataContextChanged</param>
        private void grid_DataContextChanged(object a, DependencyPropertyChangedEventArgs e)
        {
            // Returns on null or on an unchanged manager. Any other value that is not a
            // ScriptManagerVM leaves svm null and shows an empty list.
            if (e.NewValue == null || svm == e.NewValue)
            {
                return;
            }

            if (svm != null)
            {
                svm.PropertyChanged -= OnPropertyChanged;
            }

            svm = e.NewValue as ScriptManagerVM;
            SelectedContent = new ScriptsVM(svm?.Scripts ?? Enumerable.Empty<ScriptVM>());

            if (svm != null)
            {
                svm.PropertyChanged += OnPropertyChanged;
            }
        }

        /// <summary>
        /// Responds to the ScriptsManagerVM PropertyChanged event
        /// Updates the list of available scripts or the selected script 
        /// </summary>
        /// <param name="sender">PropertyChanged sender</param>
        /// <param name="e">Event arguments</param>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Scripts":
                    // Refills a list that is already shown in place; if an active script is shown
                    // instead, a new list replaces it.
                    var scriptList = SelectedContent as ScriptsVM;
                    if (scriptList is not null)
                    {
                        scriptList.Clear();
                        foreach (var script in svm.Scripts)
                        {
                            scriptList.Add(script);
                        }
                    }
                    else
                    {
                        SelectedContent = new ScriptsVM(svm.Scripts);
                    }
                    break;
                case "ActiveScript":
                    if (previousActiveScript != null)
                    {
                        previousActiveScript.UnloadRequested -= ActiveScript_UnloadRequested;
                    }

                    SelectedContent = svm.ActiveScript;

                    // A script that has actions is activated either at the index
                    // GetSpecificActionIndex returns or as a whole.
                    if (svm.ActiveScript != null && svm.ActiveScript.Actions.Any())
                    {
                        var specificIndex = svm.ActiveScript.GetSpecificActionIndex();
                        if (specificIndex != null)
                        {
                            // GetSpecificActionIndex can alter the side panel size while the animation is running,
                            // so the registrations are cleared before activating the specific action
                            sizeChangedRegistrations.Clear();
                            svm.ActiveScript.ActivateSpecificAction(specificIndex.Value);
                        }
                        else
                        {
                            svm.ActiveScript.Activate();
                        }
                    }

                    if (svm.ActiveScript != null)
                    {
                        svm.ActiveScript.UnloadRequested += ActiveScript_UnloadRequested;
                    }

                    previousActiveScript = svm.ActiveScript;
                    break;
            }
        }

        private void ActiveScript_UnloadRequested(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Runs the unload on the application's dispatcher and waits, whatever thread
                // raised the event, then detaches every remaining SizeChanged registration.
                Unload();
                // if scripts were not unloaded because of a size change during the animation. Unload cleared half of the currentSizeRegistrations
                foreach (var registration in sizeChangedRegistrations)
                {
                    registration.SizeChanged -= OnSizeChanged;
                }
                sizeChangedRegistrations.Clear();
            });
        }

        private void UnloadScript_Click(object sender, RoutedEventArgs e)
        {
            Unload();
        }

        private void Unload()
        {
            // Detaching UnloadRequested here means a later request from this script no longer
            // reaches this control; a fresh script list is then shown.
            if (svm.ActiveScript != null)
            {
                svm.ActiveScript.Unload();
                svm.ActiveScript.UnloadRequested -= ActiveScript_UnloadRequested;
            }

            SelectedContent = new ScriptsVM(svm.Scripts);
        }

        /// <summary>
        /// Animates the scroll of an item changing its size
        /// </summary>
        /// <param name="sender">Element changing its size</param>
        private void UpdateAnimation(object sender)
        {
            // FindName searches the sender's name scope. A missing expanderGrid or presenter
            // throws, while a missing animation means the height is set at once.
            var senderElement = (FrameworkElement)sender;

            var container = senderElement.FindName("expanderGrid") as FrameworkElement;
            if (container is null)
                throw new ArgumentException("Could not find expanderGrid", nameof(sender));

            var presenter = senderElement.FindName("presenter") as FrameworkElement;
            if (presenter is null)
                throw new ArgumentException("Could not find content presenter", nameof(sender));
            var desiredHeight = presenter.DesiredSize.Height;

            // When the presenter wants more than the current height, UpdateLayout is forced so
            // that DesiredSize reflects its new content before it is used as the target.
            if (desiredHeight > container.Height)
            {
                presenter.UpdateLayout();
                desiredHeight = presenter.DesiredSize.Height;
            }

            if (!(senderElement.FindName("animation") is DoubleAnimation animation))
            {
                container.Height = desiredHeight;
                return;
            }

            var presenterContainer = (Panel)senderElement.FindName("presenterContainer");
            // A collapsed container (height 0) pins the content to the bottom while it grows;
            // otherwise the content is pinned to the top.
            presenterContainer.VerticalAlignment = container.Height == 0 ? VerticalAlignment.Bottom : VerticalAlignment.Top;

            // Skips when the height already matches, unless the target is above the animation's
            // last To. A null To compares false, so in that case only equality counts.
            if (desiredHeight == container.Height && !(desiredHeight > animation.To))
            {
                return;
            }

            animation.From = container.Height;
            animation.To = desiredHeight;
            // From is read from Height, which reflects any running animation, and Compose appends
            // the new animation to the running one instead of replacing it.
            container.BeginAnimation(HeightProperty, animation, HandoffBehavior.Compose);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAnimation(sender);
        }

        private void Label_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ConfigureAnimationAndHandleRegistration(sender);
        }

        private void FrameworkElement_Loaded(object sender, RoutedEventArgs e)
        {
            ConfigureAnimationAndHandleRegistration(sender);
        }

        /// <summary>
        /// Runs from both Loaded and DataContextChanged and acts only once the presenter is loaded.
        /// A non-null DataContext means the item is shown: the presenter gets focus, the height
        /// animates, and SizeChanged is subscribed once. A null DataContext unsubscribes and
        /// forgets the presenter.
        /// </summary>
        private void ConfigureAnimationAndHandleRegistration(object sender)
        {
            var headerElement = ((FrameworkElement)sender).FindName("presenter") as FrameworkElement;
            if (headerElement is null)
                throw new ArgumentException("The expander could not be found in the tree", nameof(sender));

            if (!headerElement.IsLoaded)
            {
                return;
            }
                        
            if (((FrameworkElement)sender).DataContext is not null) // item is added to side bar
            {
                headerElement.Focus();
                UpdateAnimation(sender);
                if (!sizeChangedRegistrations.Contains(headerElement))
                {
                    sizeChangedRegistrations.Add(headerElement);
                    headerElement.SizeChanged += OnSizeChanged;
                }
            }
            else
            {
                headerElement.SizeChanged -= OnSizeChanged;
                sizeChangedRegistrations.Remove(headerElement);
            }            
        }

        private void ScriptsList_Initialized(object sender, EventArgs e)
        {
            if (!(sender is ItemsControl list) || list.ItemsSource == null)
            {
                return;
            }
            
            // Grouping by Category and sorting by Category then DisplayOrder are added only when
            // no grouping exists yet, because the default view is shared by every control bound to
            // the same source. The cast assumes the default view is a ListCollectionView, which
            // WPF creates for IList sources.
            var sourceCollection = (ListCollectionView)CollectionViewSource.GetDefaultView(list.ItemsSource);

            if (sourceCollection.GroupDescriptions.Count == 0)
            {
                sourceCollection.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                sourceCollection.SortDescriptions.Add(new SortDescription("Category", ListSortDirection.Ascending));
                sourceCollection.SortDescriptions.Add(new SortDescription("DisplayOrder", ListSortDirection.Ascending));
            }
        }
    }
}
