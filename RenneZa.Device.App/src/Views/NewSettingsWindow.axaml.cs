/*
 * Builds the settings window entirely in code and handles requests to scroll a setting into view.
 * The layout has an edit part (search header, category sidebar, grouped setting rows, change-count
 * footer) and a review part (changed-value tree, confirm footer); each part's visibility is bound
 * to IsEditMode or IsReviewMode on the view model. Rows come from template factories: categories
 * use BuildCategoryItem, subcategories use BuildSubcategoryItem, their parameters use
 * BuildSettingRow, and per-device values use BuildPerDeviceValueRow; the review tree uses the two
 * review-row builders. Row commands are reached through the Window's DataContext. Receive finds a
 * setting's row by its tag and DataContext inside SettingsScrollViewer, so that field must be
 * built before any message is handled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views
{
    public partial class NewSettingsWindow : Window, IRecipient<ScrollToSettingsParameterMessage>
    {
        /// <summary>
        /// Registered in the window's name scope, so lookups by the name "SettingsScrollViewer"
        /// resolve to this field's instance.
        /// </summary>
        internal ScrollViewer SettingsScrollViewer;

        /// <summary>
        /// Builds the window in code; edit and review layouts share rows and toggle through
        /// IsEditMode and IsReviewMode bindings.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            this[!TitleProperty] = new Binding("Title");
            this[!IconProperty] = new Binding("VikingLogo");
            Width = 1200;
            Height = 700;
            MinWidth = 900;
            MinHeight = 500;
            this[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("ThemeDarkAccentBackgroundColor");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Resources.Add("SubtractConverter", CreateSubtractConverter());

            Styles.Add(new Style(x => x.OfType<Button>().Class("sidebar-item"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("sidebar-item").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundListLowBrush"))
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("sidebar-item").Class("selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SystemControlHighlightListAccentLowBrush"))
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("expand-btn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Visual.OpacityProperty, 0.6)
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("expand-btn").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundListLowBrush")),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("expand-btn").Class("expanded").Descendant().OfType<PathIcon>())
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)"))
                }
            });

            var header = new Border
            {
                [Grid.RowProperty] = 0,
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("DefaultBorderBrush"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(20, 12),
                [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new AutoCompleteBox
                        {
                            [Grid.ColumnProperty] = 0,
                            [!AutoCompleteBox.ItemsSourceProperty] = new Binding("SearchSuggestions"),
                            [!AutoCompleteBox.TextProperty] = new Binding("SearchText"),
                            Watermark = "Search settings...",
                            FilterMode = AutoCompleteFilterMode.Contains,
                            Width = 300,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Center,
                            InnerRightContent = new Button
                            {
                                [!Button.CommandProperty] = new Binding("Clear")
                                {
                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TextBox) }
                                },
                                ClipToBounds = true,
                                VerticalAlignment = VerticalAlignment.Stretch,
                                Classes = { "transparent" },
                                Content = new PathIcon
                                {
                                    Data = IconHelper.ClearIcon,
                                    Height = 10,
                                    Width = 10
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Button
                                {
                                    Content = "Import",
                                    [!Button.CommandProperty] = new Binding("ImportCommand"),
                                    [ToolTip.TipProperty] = "Import settings from CSV file",
                                    Height = 30
                                },
                                new Button
                                {
                                    Height = 30,
                                    Flyout = new MenuFlyout
                                    {
                                        Placement = PlacementMode.BottomEdgeAlignedRight,
                                        Items =
                                        {
                                            new MenuItem
                                            {
                                                Header = "Export All Settings",
                                                [!MenuItem.CommandProperty] = new Binding("ExportAllCommand")
                                            },
                                            new MenuItem
                                            {
                                                Header = "Export Checked Settings",
                                                [!MenuItem.CommandProperty] = new Binding("ExportCheckedCommand"),
                                                [!InputElement.IsEnabledProperty] = new Binding("HasChanges")
                                            }
                                        }
                                    },
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "Export",
                                                VerticalAlignment = VerticalAlignment.Center
                                            },
                                            new PathIcon
                                            {
                                                Data = Geometry.Parse("M7.41,8.58L12,13.17L16.59,8.58L18,10L12,16L6,10L7.41,8.58Z"),
                                                Width = 10,
                                                Height = 10,
                                                VerticalAlignment = VerticalAlignment.Center
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };

            var sidebar = new Border
            {
                [Grid.ColumnProperty] = 0,
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("DefaultBorderBrush"),
                BorderThickness = new Thickness(0, 1, 0, 1),
                [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Categories"),
                        Margin = new Thickness(8, 12),
                        ItemTemplate = new FuncDataTemplate<SettingsCategoryModel>((_, _) => BuildCategoryItem())
                    }
                }
            };

            SettingsScrollViewer = new ScrollViewer
            {
                Name = "SettingsScrollViewer",
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Margin = new Thickness(24, 16, 24, 24),
                    [Grid.IsSharedSizeScopeProperty] = true,
                    Children =
                    {
                        new StackPanel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("ShowEmptyState"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 40, 0, 0),
                            Children =
                            {
                                new PathIcon
                                {
                                    Data = Geometry.Parse("M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z"),
                                    Width = 48,
                                    Height = 48,
                                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                    Opacity = 0.5,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 0, 0, 16)
                                },
                                new TextBlock
                                {
                                    FontSize = 14,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    TextAlignment = TextAlignment.Center,
                                    [!TextBlock.TextProperty] = new MultiBinding
                                    {
                                        StringFormat = "No settings found matching \"{0}\"",
                                        Bindings = { new Binding("SearchText") }
                                    },
                                    [!Visual.IsVisibleProperty] = new Binding("IsSearching")
                                },
                                new TextBlock
                                {
                                    Text = "No settings in this category",
                                    FontSize = 14,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    [!Visual.IsVisibleProperty] = new Binding("!IsSearching")
                                }
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Subcategories"),
                            ItemTemplate = new FuncDataTemplate<SettingsSubcategoryModel>((_, _) => BuildSubcategoryItem())
                        }
                    }
                }
            };
            nameScope.Register("SettingsScrollViewer", SettingsScrollViewer);

            var content = new Border
            {
                [Grid.ColumnProperty] = 1,
                [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("DefaultBorderBrush"),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("ThemeBackgroundColor"),
                BorderThickness = new Thickness(1, 1, 0, 1),
                Child = SettingsScrollViewer
            };

            var review = new Grid
            {
                [Grid.ColumnProperty] = 0,
                [Grid.ColumnSpanProperty] = 2,
                [!Visual.IsVisibleProperty] = new Binding("IsReviewMode"),
                RowDefinitions = new RowDefinitions("Auto,*"),
                [!Panel.BackgroundProperty] = new DynamicResourceExtension("ThemeBackgroundBrush"),
                Margin = new Thickness(0),
                Children =
                {
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 0,
                        Text = "Review Changes",
                        FontSize = 20,
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(16, 16, 0, 12),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseHighBrush")
                    },
                    new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*"),
                        [Grid.RowProperty] = 1,
                        Margin = new Thickness(16, 0, 16, 16),
                        [Grid.IsSharedSizeScopeProperty] = true,
                        Children =
                        {
                            new Border
                            {
                                [Grid.RowProperty] = 0,
                                [!Border.BackgroundProperty] = new DynamicResourceExtension("DataGridColumnHeaderBackgroundBrush"),
                                [!Border.BorderBrushProperty] = new DynamicResourceExtension("ThemeMidBackgroundColor"),
                                BorderThickness = new Thickness(0, 0, 0, 1),
                                Padding = new Thickness(12, 10),
                                CornerRadius = new CornerRadius(4, 4, 0, 0),
                                Child = new Grid
                                {
                                    ColumnDefinitions =
                                    {
                                        new ColumnDefinition(1, GridUnitType.Star),
                                        new ColumnDefinition(16, GridUnitType.Pixel),
                                        new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "ReviewValue" },
                                        new ColumnDefinition(16, GridUnitType.Pixel)
                                    },
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 0,
                                            Text = "Setting",
                                            FontSize = 13,
                                            FontWeight = FontWeight.Medium,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("DataGridColumnHeaderForegroundBrush")
                                        },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Text = "New Value",
                                            FontSize = 13,
                                            FontWeight = FontWeight.Medium,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("DataGridColumnHeaderForegroundBrush")
                                        }
                                    }
                                }
                            },
                            new TreeView
                            {
                                [Grid.RowProperty] = 1,
                                [!Visual.IsVisibleProperty] = new Binding("DeviceProgramParameterListViewModel") { Converter = ObjectConverters.IsNull },
                                [!ItemsControl.ItemsSourceProperty] = new Binding("ChangedValues"),
                                [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
                                DataTemplates =
                                {
                                    new FuncDataTemplate<DeviceValueChangedModel>((_, _) => BuildParameterReviewRow()),
                                    new FuncTreeDataTemplate<ParameterConfirmationModel>(
                                        (_, _) => BuildSettingReviewRow(),
                                        confirmation => confirmation.Children)
                                }
                            },
                            // The programming of the devices, once confirmed.
                            new ContentControl
                            {
                                [Grid.RowProperty] = 1,
                                [!ContentControl.ContentProperty] = new Binding("DeviceProgramParameterListViewModel")
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("DataGridBorderBrush"),
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(16, 0, 16, 16),
                        CornerRadius = new CornerRadius(4)
                    }
                }
            };

            var body = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto) { MinWidth = 220 },
                    new ColumnDefinition(1, GridUnitType.Star)
                },
                Children = { sidebar, content, review }
            };

            var editFooter = new Border
            {
                [Grid.RowProperty] = 2,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("ThemeMidBackgroundColor"),
                Padding = new Thickness(20, 12),
                [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 0,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 13,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"),
                            [!TextBlock.TextProperty] = new MultiBinding
                            {
                                StringFormat = "{0} unsaved change(s)",
                                Bindings = { new Binding("ChangeCount") }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                new Button
                                {
                                    Content = "Discard",
                                    [!Button.CommandProperty] = new Binding("DiscardCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("HasChanges"),
                                    Width = 100,
                                    Height = 30,
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                },
                                new Button
                                {
                                    Content = "Review →",
                                    [!Button.CommandProperty] = new Binding("ReviewCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("HasChanges"),
                                    Classes = { "accent" },
                                    Width = 100,
                                    Height = 30,
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                }
                            }
                        }
                    }
                }
            };

            var reviewFooter = new Border
            {
                [Grid.RowProperty] = 2,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("ThemeDarkAccentBackgroundColor"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("DefaultBorderBrush"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 11),
                [!Visual.IsVisibleProperty] = new Binding("IsReviewMode"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new CheckBox
                        {
                            [Grid.ColumnProperty] = 0,
                            Content = "Reconnect devices after reboot",
                            [!ToggleButton.IsCheckedProperty] = new Binding("ReconnectAfterReboot"),
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            // Gone once the devices are being written, as the classic window's Write.
                            [!Visual.IsVisibleProperty] = new Binding("DeviceProgramParameterListViewModel") { Converter = ObjectConverters.IsNull },
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Children =
                            {
                                new Button
                                {
                                    [!Button.CommandProperty] = new Binding("BackCommand"),
                                    Height = 30,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Content = "← Back",
                                    Width = 100
                                },
                                new Button
                                {
                                    Content = "Confirm",
                                    [!Button.CommandProperty] = new Binding("ConfirmCommand"),
                                    Classes = { "accent" },
                                    Height = 30,
                                    Width = 100,
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                }
                            }
                        }
                    }
                }
            };

            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children = { header, body, editFooter, reviewFooter }
            };

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// SettingsScrollViewer, the "SubtractConverter" resource and the button styles exist only
        /// after InitializeComponent runs. Receive and BuildSubcategoryItem both rely on them.
        /// </summary>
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
                // FindVisualElementForChildParameter compares this against each
                // PerDeviceValueModel's ParameterViewModel, so it must be the same view model
                // instance shown in a per-device row.
                var specificChildParam = message.Value.Item2; // This might be null

                // First, scroll the parent ExpandableParameterControl into view.
                var parentVisualElement = FindVisualElementForParameter(expandableParam);
                // A null result means no tagged row for this setting is in the scroll viewer's
                // tree, for instance when its group is not among the bound Subcategories.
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
                            // BringIntoView asks the enclosing scroll viewer to scroll until this
                            // element's bounds are inside the viewport.
                            specificChildVisualElement.BringIntoView();
                            // Returning here skips the group fallback below, so the view is not
                            // pulled back up to the top of the row.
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
        /// ContentControl whose DataContext is this model, or null.
        /// </summary>
        private Avalonia.Controls.Control? FindVisualElementForParameter(ExpandableParameterModel expandableParam)
        {
            // Search specifically within the SettingsScrollViewer's visual tree.
            var contentControls = SettingsScrollViewer.GetVisualDescendants()
                .OfType<ContentControl>();

            // In a row from BuildSettingRow, editorHost is such a ContentControl. Its Content is
            // the Editor, but its own DataContext is inherited from the row's setting, so it
            // matches here.
            var relevantElement = contentControls
                .Where(cc => cc.DataContext is ExpandableParameterModel pModel && pModel == expandableParam)
                .ToList();

            // Several controls in one row can match. The first one with a tagged ancestor decides
            // the result.
            foreach (var element in relevantElement)
            {
                // Searches ancestors rather than descendants, because the tagged panel contains
                // the bound ContentControl.
                var staticPanel = element.GetVisualAncestors()
                    .OfType<StackPanel>()
                    .FirstOrDefault(sp => sp.Tag as string == "ExpandableParameterControlContent");

                if (staticPanel != null)
                {
                    // The tagged panel is the row's root, holding both the header and the
                    // per-device values, so the whole row is brought into view.
                    return staticPanel; 
                }

            }
            // Reached when there are no matches or none of them sits under a tagged panel; Receive
            // then does nothing.
            return null;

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

        /// <summary>
        /// Builds one settings group: title, optional description, divider and its parameters.
        /// </summary>
        private Control BuildSubcategoryItem()
        {
            // The bottom margin of 24 separates consecutive groups in the subcategory list.
            var groupPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 24)
            };

            // Group title
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // Children are added in display order: header, description, divider, then the
            // parameter list.
            groupPanel.Children.Add(headerPanel);

            var titleText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            };
            headerPanel.Children.Add(titleText);
            // Name resolves against the SettingsSubcategoryModel that the subcategory item
            // template hands to this panel.
            titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // A dynamic resource follows theme changes at runtime, which a value read once would
            // not.
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumHighBrush"));

            // Group description, only shown when there is one
            var descriptionText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
            groupPanel.Children.Add(descriptionText);
            // The same Description path also drives the visibility binding below, so the text and
            // its visibility always change together.
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

            // Caps the description at the scroll viewer's visible width less the "70" parameter,
            // so long text wraps inside the viewport instead of widening the group. If the
            // "SubtractConverter" resource is missing, the converter is null and the raw viewport
            // width is used.
            var maxWidthBinding = new Binding("Viewport.Width")
            {
                // The nearest scroll viewer above the group is SettingsScrollViewer.
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ScrollViewer) },
                Converter = this.FindResource("SubtractConverter") as IValueConverter,
                ConverterParameter = "70"
            };
            // Worked example: a viewport 800 wide gives a MaxWidth of 730. A viewport 60 wide
            // would give -10, which the converter's Math.Max clamps to 0.
            descriptionText.Bind(Layoutable.MaxWidthProperty, maxWidthBinding);
            descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            // Hides the description when it is null or empty, so its bottom margin of 8 adds no
            // blank gap under the title.
            descriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            // Divider
            var divider = new Border
            {
                Height = 1,
                Opacity = 0.3,
                Margin = new Thickness(0, 0, 0, 4)
            };
            groupPanel.Children.Add(divider);
            // The 1-pixel height and 0.3 opacity turn the theme brush into a faint rule under the
            // title.
            divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumLowBrush"));

            // Parameters of the group
            var parametersList = new ItemsControl();
            groupPanel.Children.Add(parametersList);
            // Parameters is read from the same subcategory model as Name and Description.
            parametersList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
            // Only items of type ExpandableParameterModel match this template, and each gets a
            // fresh row from BuildSettingRow.
            parametersList.ItemTemplate = new FuncDataTemplate<ExpandableParameterModel>((_, _) => BuildSettingRow());

            return groupPanel;
        }

        /// <summary>
        /// The name and the "(mixed)" marker both use this key, so they share one theme colour.
        /// </summary>
        private const string ForegroundBrushKey = "SystemControlForegroundBaseHighBrush";

        /// <summary>
        /// Builds one setting row: expand button, keep-change checkbox, name with
        /// a "(mixed)" marker, the value editor, and the expandable list of
        /// per-device values below it.
        /// </summary>
        private static Control BuildSettingRow()
        {
            // The tag marks the row for FindVisualElementForParameter.
            var root = new StackPanel { Tag = "ExpandableParameterControlContent" };

            // The horizontal margin of 12 insets the header. The columns below are, in order:
            // expand button, keep checkbox, name and editor.
            var header = new Grid
            {
                Margin = new Thickness(12, 4, 12, 4)
            };
            // Editor.Parameter.Description is resolved from the row's setting, so the whole header
            // row shows the parameter's description as its tooltip.
            header.Bind(ToolTip.TipProperty, new Binding("Editor.Parameter.Description"));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // Sharing "LabelColumn" keeps name columns the same width across rows that sit in one
            // shared-size scope, so editors line up.
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "LabelColumn" });
            // The star column takes whatever width is left, and the editor sits at its left edge.
            header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            root.Children.Add(header);

            // Expand button
            var expandButton = new Button
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new PathIcon
                {
                    Data = Geometry.Parse("M8.59,16.58L13.17,12L8.59,7.41L10,6L16,12L10,18L8.59,16.58Z"),
                    Width = 12,
                    Height = 12
                }
            };
            Grid.SetColumn(expandButton, 0);
            // The "expand-btn" class picks up the window styles: transparent, 0.6 opacity, full
            // opacity on hover.
            expandButton.Classes.Add("expand-btn");
            // The "expanded" class lets styles for "expand-btn" rotate or restyle the chevron while
            // IsExpanded is true.
            expandButton.BindClass("expanded", new Binding("IsExpanded"), null);
            // The row's DataContext is the setting itself, so window-level state is reached by walking
            // up to the Window and reading its DataContext.
            expandButton.Bind(Visual.IsVisibleProperty, new Binding("DataContext.CanExpandValues")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // One command on the window's view model serves every row. The row is identified only
            // by the command parameter bound below.
            expandButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleExpandedCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // An empty binding passes the row's own setting object as the parameter, telling the
            // shared toggle command which row to expand or collapse.
            expandButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(expandButton, "View and edit individual device values");
            header.Children.Add(expandButton);

            // Keep-change checkbox
            var keepCheckBox = new CheckBox
            {
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(keepCheckBox, 1);
            // TwoWay writes the user's tick back to IsIncluded, which is what the checkbox is
            // there to change.
            keepCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsIncluded") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(keepCheckBox, "Uncheck to discard changes and restore original value");
            // A read-only editor disables the checkbox, so a change that cannot be made cannot be kept
            // or discarded.
            keepCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("Editor.IsReadOnly") { Converter = BoolConverters.Not });
            // Opacity takes the negated boolean, so read-only gives 0 and the control is hidden while
            // it still holds its column width.
            keepCheckBox.Bind(Visual.OpacityProperty, new Binding("Editor.IsReadOnly") { Converter = BoolConverters.Not });
            header.Children.Add(keepCheckBox);

            // Name and mixed marker
            var labelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 180,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // Column 2 is in the "LabelColumn" shared-size group, so its width is the widest label
            // among rows in the same shared-size scope.
            Grid.SetColumn(labelPanel, 2);
            // The label fades with the same rule, leaving only the editor visible for read-only
            // settings.
            labelPanel.Bind(Visual.OpacityProperty, new Binding("Editor.IsReadOnly") { Converter = BoolConverters.Not });
            header.Children.Add(labelPanel);

            // Wrapping lets long names break inside the label panel instead of pushing the editor
            // right; the panel's MinWidth of 180 keeps short names from narrowing the column.
            var nameText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The brush is taken from the theme resource as an observable so the text follows theme
            // changes at runtime.
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable(ForegroundBrushKey));
            labelPanel.Children.Add(nameText);

            // The leading spaces in Text leave a gap after the name. The 3-pixel top margin lowers
            // the size-11 text toward the baseline of the size-14 name.
            var mixedText = new TextBlock
            {
                Text = "  (mixed)",
                Margin = new Thickness(0, 3, 0, 0),
                FontSize = 11
            };
            // IsMixed is read from the row's setting; the marker takes no space while it is
            // hidden.
            mixedText.Bind(Visual.IsVisibleProperty, new Binding("IsMixed"));
            mixedText.Bind(TextBlock.ForegroundProperty, mixedText.GetResourceObservable(ForegroundBrushKey));
            labelPanel.Children.Add(mixedText);

            // Value editor
            var editorHost = new ContentControl
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 200
            };
            Grid.SetColumn(editorHost, 3);
            // The control shown for the Editor view model comes from the data templates found for
            // its type.
            editorHost.Bind(ContentControl.ContentProperty, new Binding("Editor"));
            header.Children.Add(editorHost);

            // Per-device values
            var valuesBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(28, 0, 12, 8),
                Padding = new Thickness(12, 8, 12, 8)
            };
            // Per-device values are built inside every row but stay hidden until the row is expanded.
            valuesBorder.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

            // Each PerDeviceValueModel gets its own row from BuildPerDeviceValueRow.
            var valuesList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<PerDeviceValueModel>((_, _) => BuildPerDeviceValueRow())
            };
            // PerDeviceValues is read from the row's setting, and the list is filled even while
            // the border is hidden.
            valuesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("PerDeviceValues"));
            // Making the values list its own shared-size scope keeps the per-device rows aligned with
            // each other, separate from the outer rows.
            Grid.SetIsSharedSizeScope(valuesList, true);
            valuesBorder.Child = valuesList;
            // The values border comes after the header in the root panel, so expanding a row
            // pushes the rows below it down.
            root.Children.Add(valuesBorder);

            return root;
        }

        /// <summary>
        /// Used by both review-row builders. The layout matches the review header grid (star, 16
        /// px, shared Auto, 16 px), so row values line up under "New Value".
        /// </summary>
        private static ColumnDefinitions CreateReviewColumns()
        {
            // The string parses to a star column, a 16-pixel column, an Auto column and another
            // 16-pixel column.
            ColumnDefinitions columns = new ColumnDefinitions("*,16,Auto,16");
            // Column 2 shares its width with every grid in the "ReviewValue" group inside a
            // shared-size scope, so values line up across rows; columns 1 and 3 are fixed 16-pixel
            // gaps.
            columns[2].SharedSizeGroup = "ReviewValue";
            return columns;
        }

        /// <summary>
        /// A row for a DeviceValueChangedModel item in the review tree, showing either its value or
        /// its error message.
        /// </summary>
        private static Control BuildParameterReviewRow()
        {
            Grid grid = new Grid
            {
                Margin = new Thickness(4, 4, 4, 4),
                ColumnDefinitions = CreateReviewColumns()
            };

            TextBlock nameText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 0);
            // ParameterName and ParameterValue are read from the DeviceValueChangedModel the tree
            // hands to this row.
            nameText.Bind(TextBlock.TextProperty, new Binding("ParameterName"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("SystemControlForegroundBaseMediumHighBrush"));
            grid.Children.Add(nameText);

            TextBlock valueText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(valueText, 2);
            valueText.Bind(TextBlock.TextProperty, new Binding("ParameterValue"));
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("SystemControlForegroundBaseMediumHighBrush"));
            // The value is shown only while Error is null; errorText below takes the same column when
            // Error is set, so exactly one of the two is visible.
            valueText.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = ObjectConverters.IsNull });
            grid.Children.Add(valueText);

            TextBlock errorText = new TextBlock
            {
                FontSize = 14,
                Foreground = Brushes.Red,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(errorText, 2);
            // FallbackValue keeps the text empty instead of showing a binding error while Error is
            // null and Message cannot be resolved.
            errorText.Bind(TextBlock.TextProperty, new Binding("Error.Message") { FallbackValue = "" });
            // This is the inverse of the valueText condition, so for any Error exactly one of the
            // two texts in column 2 is shown.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = ObjectConverters.IsNotNull });
            grid.Children.Add(errorText);

            return grid;
        }

        /// <summary>
        /// A row for a ParameterConfirmationModel node. The tree template supplies its Children as
        /// child nodes, and each child gets a row like this one.
        /// </summary>
        private static Control BuildSettingReviewRow()
        {
            Grid grid = new Grid
            {
                Margin = new Thickness(4, 6, 4, 6),
                ColumnDefinitions = CreateReviewColumns()
            };

            // Ellipsis trimming keeps long names inside the star column; the tooltip bound below
            // still shows the full name.
            TextBlock nameText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            nameText.Bind(TextBlock.TextProperty, new Binding("SettingName"));
            nameText.Bind(ToolTip.TipProperty, new Binding("SettingName"));
            grid.Children.Add(nameText);

            TextBlock valueText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Left alignment inside the shared Auto column keeps values flush with the "New Value"
            // header.
            Grid.SetColumn(valueText, 2);
            valueText.Bind(TextBlock.TextProperty, new Binding("SettingValue"));
            // Hidden settings keep their name visible and show no value.
            valueText.Bind(Visual.IsVisibleProperty, new Binding("IsHidden") { Converter = BoolConverters.Not });
            grid.Children.Add(valueText);

            return grid;
        }

        /// <summary>
        /// The bound value less the number given as the converter parameter.
        /// </summary>
        private static IValueConverter CreateSubtractConverter() =>
            new FuncValueConverter<double, string, double>((value, parameter) => Math.Max(0, value - double.Parse(parameter ?? "0", CultureInfo.InvariantCulture)));

        /// <summary>
        /// A category of the sidebar: selecting it shows its settings.
        /// </summary>
        private static Control BuildCategoryItem()
        {
            // Stretching makes the whole sidebar width clickable, not just the text.
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 0, 0, 2)
            };
            button.Classes.Add("sidebar-item");
            // The "selected" class drives the accent highlight style, so the highlighted category
            // follows IsSelected on the model.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Name"));
            // The command lives on the window's view model, because this button's DataContext is
            // the category.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCategoryCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // An empty binding passes the category itself, so the shared command knows which
            // category to select.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// A setting's value on one device: the device's name and its editor.
        /// </summary>
        private static Control BuildPerDeviceValueRow()
        {
            var grid = new Grid { Margin = new Thickness(0, 2) };
            // The "DeviceName" group is sized within the values list's own shared-size scope, so
            // device names line up only inside one setting's list.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "DeviceName" });
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            var nameText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // The row grid carries the PerDeviceValueModel as its DataContext, which is what
            // FindVisualElementForChildParameter matches when scrolling to a single value.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(nameText);

            var editorHost = new ContentControl { HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetColumn(editorHost, 1);
            // The per-device editor is the ParameterViewModel itself, and the data templates found
            // for its type render it.
            editorHost.Bind(ContentControl.ContentProperty, new Binding("ParameterViewModel"));
            grid.Children.Add(editorHost);
            return grid;
        }
    }
}
