using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Messages;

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
            this[!IconProperty] = new Binding("Icon");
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
                        ItemTemplate = new FuncDataTemplate<SettingsCategoryModel>((category, _) => BuildCategoryItem(category))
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
                            ItemTemplate = new FuncDataTemplate<SettingsSubcategoryModel>((subcategory, _) => BuildSubcategoryItem(subcategory))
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
                                [!ItemsControl.ItemsSourceProperty] = new Binding("ChangedValues"),
                                [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
                                DataTemplates =
                                {
                                    new FuncDataTemplate<DeviceValueChangedModel>((change, _) => BuildChangedValueItem(change)),
                                    new FuncTreeDataTemplate<ParameterConfirmationModel>(
                                        (confirmation, _) => BuildConfirmationItem(confirmation),
                                        confirmation => confirmation.Children)
                                }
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
    }
}
