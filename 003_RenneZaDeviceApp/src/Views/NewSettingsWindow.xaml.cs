using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using System.Linq;
using Avalonia.Threading;

using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Messages;

namespace RenneZa.Device.App.Views
{
    public partial class NewSettingsWindow : Window, CommunityToolkit.Mvvm.Messaging.IRecipient<ScrollToSettingsParameterMessage>
    {
        public NewSettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs when a ScrollToSettingsParameterMessage arrives. Item1 is the group to show and
        /// Item2 an optional value inside it. Nothing happens if no element for the group is found.
        /// </summary>
        public void Receive(ScrollToSettingsParameterMessage message)
        {
            // Use a dispatcher to ensure UI operations are on the main thread
            Dispatcher.UIThread.Post(() =>
            {
                // Background priority queues this after higher-priority dispatcher work, such as
                // layout, so the visual tree is searched after it has been updated.
                var expandableParam = message.Value.Item1;
                var specificChildParam = message.Value.Item2; // This might be null

                // First, scroll the parent ExpandableParameterControl into view.
                var parentVisualElement = FindVisualElementForParameter(expandableParam);
                if (parentVisualElement != null)
                {
                    // If a specific child should be targeted AND the parent is expanded
                    if (specificChildParam != null && expandableParam.IsExpanded)
                    {
                        // Now, find the specific child's visual element within the parent's visual tree
                        var specificChildVisualElement = FindVisualElementForChildParameter(parentVisualElement, specificChildParam);
                        // Falls back to the group whenever the value has no matching element, so a
                        // named value never leaves the request unhandled.
                        if (specificChildVisualElement != null)
                        {
                            specificChildVisualElement.BringIntoView();
                            return; // Done! Scrolled to the child.
                        }
                    }
                    // Otherwise, just bring the parent into view.
                    parentVisualElement.BringIntoView();
                }
            }, DispatcherPriority.Background);

        }
        /// <summary>
        /// Returns the first StackPanel tagged "ExpandableParameterControlContent" above a
        /// ContentControl whose DataContext is this model. Otherwise it returns the first Grid
        /// templated by any SettingsExpanderItem, which need not belong to this model.
        /// </summary>
        private Avalonia.Controls.Control? FindVisualElementForParameter(ExpandableParameterModel expandableParam)
        {
            // Search specifically within the SettingsScrollViewer's visual tree.
            var contentControls = SettingsScrollViewer.GetVisualDescendants()
                .OfType<ContentControl>();

            var relevantElement = contentControls
                .Where(cc => cc.DataContext is ExpandableParameterModel pModel && pModel == expandableParam)
                .ToList();

            foreach (var element in relevantElement)
            {
                // Searches ancestors rather than descendants, because the tagged panel contains
                // the bound ContentControl.
                var staticPanel = element.GetVisualAncestors()
                    .OfType<StackPanel>()
                    .FirstOrDefault(sp => sp.Tag as string == "ExpandableParameterControlContent");

                if (staticPanel != null)
                {
                    return staticPanel; 
                }

            }
            return SettingsScrollViewer.GetVisualDescendants().OfType<Avalonia.Controls.Control>().FirstOrDefault(c => c is Avalonia.Controls.Grid && c.TemplatedParent is SettingsExpanderItem);

        }



        /// <summary>
        /// Finds the visual representation of a specific child parameter within a parent element.
        /// </summary>
        private Avalonia.Controls.Control? FindVisualElementForChildParameter(Avalonia.Controls.Control parentElement, BaseParameterViewModel childParam)
        {
            // Matches by reference on ParameterViewModel, so the first descendant wins when
            // several share one view model.
            return parentElement.GetVisualDescendants()
                            .OfType<Avalonia.Controls.Control>()
                            .FirstOrDefault(c => c.DataContext is PerDeviceValueModel pModel && pModel.ParameterViewModel == childParam);
        }

    }
}
