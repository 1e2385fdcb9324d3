/*
 * Builds the connected-device screen entirely in code: a title and help text, a search box with
 * project and tag filters, a selection counter, a device grid with a context menu, and a row of
 * action buttons. Nearly every control takes its data and commands from bindings, so the view
 * model behind DataContext supplies the lists, flags and commands by property name. The view also
 * follows that view model's PropertyChanged events and resizes the grid whenever the filtered
 * count changes. Double-tapping a grid row runs the same configure command as the Configure >
 * Settings menu entry.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Converters;
using RenneZa.Device.App.Comparers;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views;

public partial class ConnectedDeviceListView : UserControl
{
    /// <summary>
    /// Assigned once in InitializeLayout, which the constructor runs, so the view-model handler,
    /// the Select All command and the double-tap wiring can all use it afterwards; null! only
    /// silences the nullable warning until then.
    /// </summary>
    private DataGrid DataGrid = null!;

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one when
    /// DataContext changes, so only the current view model can trigger grid resizing.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Unsubscribing first keeps a replaced view model from calling back into this view;
        // without it, every earlier DataContext would keep resizing the grid.
        if (change.Property.Name == nameof(DataContext) && change.OldValue is ConnectedDeviceListViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= OnViewModelOnPropertyChanged;
        }

        // A DataContext of any other type, or null, gets no subscription, so in that case the grid
        // is never auto-sized.
        if (change.Property.Name == nameof(DataContext) && change.NewValue is ConnectedDeviceListViewModel viewModel)
        {
            viewModel.PropertyChanged += OnViewModelOnPropertyChanged;
        }
    }

    /// <summary>
    /// Only FilteredBaseListCount matters here; every other property change passes through with no
    /// effect.
    /// </summary>
    private void OnViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConnectedDeviceListViewModel.FilteredBaseListCount))
        {
            // Reads the count from the current DataContext rather than from sender, and leaves
            // early if the context is no longer this view-model type.
            if (DataContext is not ConnectedDeviceListViewModel viewModel)
                return;

            // Posts the resize to the Avalonia UI thread, whichever thread raised the event. The
            // count is read inside the lambda, so the value used is the one current when the work
            // runs, not the one at the time of the event.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                DataGridRowHelper.AutoSizeDataGrid(DataGrid, viewModel.FilteredBaseListCount);
            });
        }
    }

    /// <summary>
    /// No XAML loader runs; the whole tree is built by InitializeLayout.
    /// </summary>
    public ConnectedDeviceListView() => InitializeLayout();

    private void InitializeLayout()
    {
        // This has to come first: CreateResourceIcon and the Tags column's FindResource call both
        // look keys up in this merged dictionary, and lookups made before it is set would find
        // nothing.
        Resources = new ResourceDictionary
        {
            MergedDictionaries =
            {
                new ResourceInclude(new Uri("avares://RenneZa.Device.App/"))
                {
                    Source = new Uri("avares://RenneZa.Device.App/Styles/DeviceListResources.axaml")
                }
            }
        };

        // Row 3 is the only star row, so the DataGrid takes whatever height the Auto rows leave.
        // Column 2 is the star column, which lets the selection counter in row 2 sit at the far
        // right while the filter panel stays in column 0.
        var layoutRoot = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Margin = new Thickness(20, 20, 20, 0)
        };
        // Content is set before children are added, so later resource lookups on this control
        // resolve while the tree is still being filled.
        Content = layoutRoot;

        // The foreground is a dynamic resource, so it follows theme changes at run time.
        layoutRoot.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 3,
            Text = "Connected Devices",
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseHighBrush")
        });

        layoutRoot.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 3,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Text = "Discover devices automatically by clicking Discover Devices below. Add devices manually by clicking Manual Input below. Manage device settings or tag devices by selecting and right-clicking connected device(s).",
            HorizontalAlignment = HorizontalAlignment.Left,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush")
        });

        // Holds the search box and both filter combo boxes on one line in row 2, column 0.
        var filterPanel = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            [Grid.RowProperty] = 2,
            Spacing = 5,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 3)
        };
        layoutRoot.Children.Add(filterPanel);

        // This button becomes the AutoCompleteBox's InnerRightContent below, which puts it inside
        // that box's inner TextBox.
        var clearSearchButton = new Button
        {
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Stretch,
            Classes = { "transparent" },
            Content = new PathIcon
            {
                Data = IconHelper.ClearIcon,
                Height = 10,
                Width = 10
            }
        };
        // The TextBox is found when the button is clicked, not when it is built, because the
        // button only has that ancestor once the template is applied. If nothing is found, the
        // null-conditional call does nothing.
        clearSearchButton.Command = new RelayCommand(() => clearSearchButton.FindLogicalAncestorOfType<TextBox>()?.Clear());

        // Text and SelectedItem are bound separately. Typing filters the list by DisplayName with a
        // contains match, while picking an entry sets SelectedFilterItem.
        filterPanel.Children.Add(new AutoCompleteBox
        {
            [!AutoCompleteBox.ItemsSourceProperty] = new Binding("FullBaseList"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Watermark = "Search Devices...",
            [!AutoCompleteBox.TextProperty] = new Binding("FilteredText"),
            [!AutoCompleteBox.SelectedItemProperty] = new Binding("SelectedFilterItem"),
            FilterMode = AutoCompleteFilterMode.Contains,
            ValueMemberBinding = new Binding("DisplayName"),
            Width = 300,
            InnerRightContent = clearSearchButton
        });

        // Enabled only while LicenseSession.IsLicensed is true. ShowOnDisabled lets the premium
        // tooltip appear while the control is greyed out. Each item is drawn by BuildProjectItem
        // from its Name.
        filterPanel.Children.Add(new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Projects"),
            PlaceholderText = "Project",
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedProject"),
            Margin = new Thickness(0),
            [!InputElement.IsEnabledProperty] = new Binding("LicenseSession.IsLicensed"),
            [ToolTip.ShowOnDisabledProperty] = true,
            [!ToolTip.TipProperty] = new Binding("LicenseSession.PremiumToolTip"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildProjectItem())
        });

        // Gated by licensing in the same way as the project filter. Items are drawn by
        // BuildTagItem as a colour swatch followed by the name.
        filterPanel.Children.Add(new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Tags"),
            PlaceholderText = "Tags",
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTag"),
            Margin = new Thickness(0),
            [!InputElement.IsEnabledProperty] = new Binding("LicenseSession.IsLicensed"),
            [ToolTip.ShowOnDisabledProperty] = true,
            [!ToolTip.TipProperty] = new Binding("LicenseSession.PremiumToolTip"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTagItem())
        });

        // The converter receives its values in binding order, selected count first and filtered
        // count second, so swapping the two bindings would swap the numbers in the text.
        layoutRoot.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
            [!TextBlock.TextProperty] = new MultiBinding
            {
                Converter = StringExtConverter.SelectionCountsToDeviceString,
                Bindings =
                {
                    new Binding("SelectedFilteredBaseListCount"),
                    new Binding("FilteredBaseListCount")
                }
            }
        });

        // Read-only rows bound to FilteredBaseList. The name is registered again in the NameScope
        // at the end of InitializeLayout, so lookups by "DataGrid" find this instance.
        DataGrid = new DataGrid
        {
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 3,
            Name = "DataGrid",
            [!DataGrid.ItemsSourceProperty] = new Binding("FilteredBaseList"),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0),
            CanUserResizeColumns = true,
            IsReadOnly = true,
            RowHeight = 32,
            Classes = { "no-cell-selection" }
        };
        // Direct plus Bubble lets a double tap raised on a cell deep inside a row bubble up to
        // this handler. handledEventsToo is left false, so taps already handled by an inner
        // control never arrive here.
        DataGrid.AddHandler(DoubleTappedEvent, InputElement_OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The grid is added to the layout before its styles, menu and columns are set up; all of
        // those are configured on the same instance afterwards.
        layoutRoot.Children.Add(DataGrid);

        // With a step of 1, NthChild(1, n) matches the nth cell and every cell after it. Each
        // later style therefore overrides the setters it shares with earlier ones from its own
        // column onward, and this first one gives the fourth cell and all later cells a
        // transparent background.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 4))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });

        // Fifth column is Version. The tooltip is only enabled when SoftwareUpgradeToolTip has text, so
        // rows without a message show no empty popup.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 5))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new Binding("IsSoftwareOutdated") { Converter = ErrorConverter.IsDataGridBackgroundErrorToBrush }),
                new Setter(TemplatedControl.ForegroundProperty, new Binding("IsSoftwareOutdated") { Converter = ErrorConverter.IsDataGridForegroundErrorToBrush }),
                new Setter(ToolTip.TipProperty, new Binding("SoftwareUpgradeToolTip")),
                new Setter(ToolTip.ServiceEnabledProperty, new Binding("SoftwareUpgradeToolTip") { Converter = StringConverters.IsNotNullOrEmpty })
            }
        });

        // Sixth column is SIP Server. It is coloured by IsAlternateServerSet, and its tooltip stays
        // off.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 6))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, false),
                new Setter(TemplatedControl.BackgroundProperty, new Binding("IsAlternateServerSet") { Converter = ErrorConverter.IsDataGridBackgroundErrorToBrush }),
                new Setter(TemplatedControl.ForegroundProperty, new Binding("IsAlternateServerSet") { Converter = ErrorConverter.IsDataGridForegroundErrorToBrush })
            }
        });

        // Seventh column, SIP Status: coloured by HasSipStatusError. Its tooltip is shown only
        // when SipStatusToolTip has text, and this replaces the SIP Server style's disabled
        // tooltip from this column on.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 7))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new Binding("HasSipStatusError") { Converter = ErrorConverter.IsDataGridBackgroundErrorToBrush }),
                new Setter(TemplatedControl.ForegroundProperty, new Binding("HasSipStatusError") { Converter = ErrorConverter.IsDataGridForegroundErrorToBrush }),
                new Setter(ToolTip.TipProperty, new Binding("SipStatusToolTip")),
                new Setter(ToolTip.ServiceEnabledProperty, new Binding("SipStatusToolTip") { Converter = StringConverters.IsNotNullOrEmpty })
            }
        });

        // Eighth column, Alarm Status: coloured by IsAnnouncementError. The tooltip service is
        // switched off again here, so tooltips set by the earlier styles do not carry over to this
        // column.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 8))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, false),
                new Setter(ToolTip.TipProperty, new Binding("AnnouncementStatus")),
                new Setter(TemplatedControl.BackgroundProperty, new Binding("IsAnnouncementError") { Converter = ErrorConverter.IsDataGridBackgroundErrorToBrush }),
                new Setter(TemplatedControl.ForegroundProperty, new Binding("IsAnnouncementError") { Converter = ErrorConverter.IsDataGridForegroundErrorToBrush })
            }
        });

        // Ninth column, Alarm Mute. Because the earlier styles also match this cell, every setter
        // they used is reset here: tooltip off with empty text, a transparent background and the
        // theme's normal foreground.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 9))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, false),
                new Setter(ToolTip.TipProperty, ""),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseHighBrush"))
            }
        });

        // Tenth column, Sync Status: coloured by HasSyncError. Its tooltip is shown only when
        // SyncStatusToolTip has text.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 10))
        {
            Setters =
            {
                new Setter(ToolTip.TipProperty, new Binding("SyncStatusToolTip")),
                new Setter(ToolTip.ServiceEnabledProperty, new Binding("SyncStatusToolTip") { Converter = StringConverters.IsNotNullOrEmpty }),
                new Setter(TemplatedControl.BackgroundProperty, new Binding("HasSyncError") { Converter = ErrorConverter.IsDataGridBackgroundErrorToBrush }),
                new Setter(TemplatedControl.ForegroundProperty, new Binding("HasSyncError") { Converter = ErrorConverter.IsDataGridForegroundErrorToBrush })
            }
        });

        // Eleventh column, Tags. Tooltip, background and foreground are reset so that none of the
        // Sync Status error colouring or tooltip carries over into the tag cells.
        DataGrid.Styles.Add(new Style(x => x.OfType<DataGridCell>().NthChild(1, 11))
        {
            Setters =
            {
                new Setter(ToolTip.ServiceEnabledProperty, false),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseHighBrush"))
            }
        });

        // The submenu and each item are gated by IsAnySelectedBaseList, so the commands never run
        // with an empty selection from this menu.
        var alarmMenu = new MenuItem
        {
            Header = "_Alarm",
            [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
            Icon = CreateResourceIcon("AlertIcon"),
            Items =
            {
                new MenuItem
                {
                    Header = "Enable Alarm Beeps",
                    [!MenuItem.CommandProperty] = new Binding("ActivateAlarmCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("AlertOnIcon")
                },
                new MenuItem
                {
                    Header = "Mute Current / Next Alarm",
                    [!MenuItem.CommandProperty] = new Binding("TemporaryMuteAlarmCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("SnoozeAlertIcon")
                },
                new MenuItem
                {
                    Header = "Permanent Mute",
                    [!MenuItem.CommandProperty] = new Binding("PermanentMuteAlarmCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("AlertOffIcon")
                }
            }
        };

        // Entries bound to IsVisible appear only when the selection contains devices with that
        // capability. The separators use the same flags, so a hidden group leaves no stray
        // divider; the separator before Set Device Login has no binding and is always shown.
        var configureMenu = new MenuItem
        {
            Header = "_Configure",
            [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
            Icon = CreateResourceIcon("ConfigureIcon"),
            Items =
            {
                new MenuItem
                {
                    // Restore Settings needs both a selection and the licensed feature. Its
                    // visibility is controlled separately by IsAnySelectedNeedsSyncDevices.
                    Header = "Settings",
                    [!MenuItem.CommandProperty] = new Binding("ConfigureDevicesCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("ConfigureSettingIcon")
                },
                new MenuItem
                {
                    Header = "Restore Settings",
                    [!MenuItem.CommandProperty] = new Binding("MigrateOfflineChangesCommand"),
                    [!ToolTip.TipProperty] = new Binding("LicenseSession.PremiumToolTip"),
                    [ToolTip.ShowOnDisabledProperty] = true,
                    Icon = CreateResourceIcon("SyncSettingsIcon"),
                    [!InputElement.IsEnabledProperty] = new MultiBinding
                    {
                        Converter = BoolConverters.And,
                        Bindings =
                        {
                            new Binding("IsAnySelectedBaseList"),
                            new Binding("LicenseSession.IsLicensed")
                        }
                    },
                    [!Visual.IsVisibleProperty] = new Binding("IsAnySelectedNeedsSyncDevices")
                },
                new Separator
                {
                    [!Visual.IsVisibleProperty] = new MultiBinding
                    {
                        Converter = BoolConverters.Or,
                        Bindings =
                        {
                            new Binding("IsAnySelectedPhoneNumberDevices"),
                            new Binding("IsAnySelectedEntryCodeDevices")
                        }
                    }
                },
                new MenuItem
                {
                    Header = "Phone Numbers",
                    [!MenuItem.CommandProperty] = new Binding("OpenPhoneDatabaseCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsAnySelectedPhoneNumberDevices"),
                    [ToolTip.TipProperty] = "Program Phone Numbers and Speed Dial Codes",
                    Icon = CreateResourceIcon("PhoneNumberListIcon")
                },
                new MenuItem
                {
                    Header = "Entry Codes",
                    [ToolTip.TipProperty] = "Program Keyless Entry Codes and Proximity Card Numbers",
                    [!MenuItem.CommandProperty] = new Binding("OpenEntryCodeDatabaseCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsAnySelectedEntryCodeDevices"),
                    Icon = CreateResourceIcon("KeyIcon")
                },
                new MenuItem
                {
                    Header = "Event Log",
                    [ToolTip.TipProperty] = "View a list of Events logged by the device",
                    [!MenuItem.CommandProperty] = new Binding("OpenEventLogCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsAnySelectedEventLogDevices"),
                    Icon = CreateResourceIcon("EventListIcon")
                },
                new Separator
                {
                    [!Visual.IsVisibleProperty] = new Binding("IsAnySelectedWirelessRemoteDevices")
                },
                new MenuItem
                {
                    Header = "Wireless Remotes",
                    [ToolTip.TipProperty] = "Manage PBR-3 Wireless Remotes",
                    [!MenuItem.CommandProperty] = new Binding("OpenWirelessRemotesCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsAnySelectedWirelessRemoteDevices"),
                    Icon = CreateResourceIcon("WirelessIcon")
                },
                new Separator(),
                new MenuItem
                {
                    Header = "Set Device Login",
                    [!MenuItem.CommandProperty] = new Binding("UpdateDevicesCredentialsCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("LockIcon")
                },
                new MenuItem
                {
                    Header = "Manage Audio",
                    [!MenuItem.CommandProperty] = new Binding("ManageAudioDevicesCommand"),
                    [!Visual.IsVisibleProperty] = new Binding("IsAnyEmergencyDeviceSelected"),
                    Icon = CreateResourceIcon("AudioIcon")
                },
                new MenuItem
                {
                    Header = "IP Settings",
                    [!MenuItem.CommandProperty] = new Binding("AssignDevicesIPAddressesCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("NetworkIcon")
                },
                new MenuItem
                {
                    Header = "Factory Reset",
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    [!MenuItem.CommandProperty] = new Binding("ResetToFactorySettingsCommand"),
                    Icon = CreateResourceIcon("FactoryResetIcon")
                },
                new MenuItem
                {
                    Header = "Revert Sip Server",
                    [!MenuItem.CommandProperty] = new Binding("RevertToPrimarySipServerCommand"),
                    [ToolTip.TipProperty] = "Revert to Primary Sip Server",
                    [ToolTip.ShowOnDisabledProperty] = true,
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedAlternateSipServer"),
                    Icon = CreateResourceIcon("RevertIcon")
                }
            }
        };

        // Most entries are enabled by IsAnySelectedBaseList. Tag submenus take their items from view
        // model collections rather than fixed entries.
        DataGrid.ContextMenu = new ContextMenu
        {
            Items =
            {
                new MenuItem
                {
                    // Every command in this menu acts on the view model's current selection. No
                    // selected devices are passed as a command parameter here.
                    Header = "Disconnect",
                    [!MenuItem.CommandProperty] = new Binding("DisconnectDevicesCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("DisconnectIcon")
                },
                new MenuItem
                {
                    Header = "Reboot",
                    [!MenuItem.CommandProperty] = new Binding("RebootDevicesCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("RebootIcon")
                },
                new Separator(),
                new MenuItem
                {
                    Header = "Update Firmware",
                    [!MenuItem.CommandProperty] = new Binding("UpdateDevicesFirmwareCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("FirmwareMenuIcon")
                },
                new MenuItem
                {
                    Header = "Diagnostic",
                    [!MenuItem.CommandProperty] = new Binding("DiagnosticDevicesCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("DiagnosticIcon")
                },
                alarmMenu,
                configureMenu,
                new Separator(),
                new MenuItem
                {
                    Header = "_Add Tag",
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AddTagMenuItems"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("AddTagIcon")
                },
                new MenuItem
                {
                    Header = "_Remove Tag",
                    [!ItemsControl.ItemsSourceProperty] = new Binding("RemoveTagMenuItems"),
                    [!InputElement.IsEnabledProperty] = new Binding("IsAnySelectedBaseList"),
                    Icon = CreateResourceIcon("RemoveTagIcon")
                }
            }
        };

        // Columns are added in the same order the NthChild styles above count cells, IP Address
        // being first. Inserting or reordering a column shifts which column each style colours.
        // Sorting by this column uses a custom IP comparer.
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "IP Address",
            Binding = new Binding("IpAddress"),
            CustomSortComparer = IpAddressComparers.StandardDeviceIpComparer
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Display Name",
            Binding = new Binding("DisplayName")
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "MAC Address",
            Binding = new Binding("MacAddress")
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Product",
            Binding = new Binding("ProductName")
        });
        // Sorting on this column goes through the custom device-version comparer.
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Version",
            Binding = new Binding("FirmwareVersion"),
            CustomSortComparer = VersionComparer.CustomDeviceVersionComparer
        });
        // The column shows text derived from a bool: true gives "Alternate", false gives
        // "Primary". The binding is OneWay because the converter only works from bool to string.
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "SIP Server",
            Binding = new Binding("IsAlternateServerSet") { Mode = BindingMode.OneWay, Converter = new FuncValueConverter<bool, string>(x => x ? "Alternate" : "Primary") }
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "SIP Status",
            Binding = new Binding("SipStatus")
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Alarm Status",
            Binding = new Binding("AnnouncementStatus")
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Alarm Mute",
            Binding = new Binding("AlarmMuteStatus")
        });
        DataGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Sync Status",
            Binding = new Binding("OfflineDeviceStatus")
        });
        // The cell template is looked up in the merged resource dictionary by key; if it is
        // missing or not an IDataTemplate, the as cast leaves CellTemplate null. Sorting is
        // enabled explicitly and uses the tag comparer, since a template column has no bound value
        // to sort on.
        DataGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Tags",
            Width = DataGridLength.Auto,
            MinWidth = 150,
            CellTemplate = this.FindResource("TagsColumnDataTemplate") as IDataTemplate,
            CustomSortComparer = TagComparer.StandardDeviceTagComparer,
            CanUserSort = true
        });

        // Selects rows directly on the DataGrid, without going through a view-model command.
        layoutRoot.Children.Add(new Button
        {
            [Grid.RowProperty] = 5,
            [Grid.ColumnProperty] = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 125,
            Height = 32,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Command = new RelayCommand(() => DataGrid.SelectAll()),
            Margin = new Thickness(0, 10, 0, 10),
            Content = "Select All"
        });

        // Shares row 5 with Select All but spans all three columns and aligns right, so the two
        // sit at opposite ends of the same line.
        var actionPanel = new StackPanel
        {
            [Grid.RowProperty] = 5,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 3,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 5,
            Margin = new Thickness(0, 10, 0, 10),
            Orientation = Orientation.Horizontal
        };
        layoutRoot.Children.Add(actionPanel);

        actionPanel.Children.Add(new Button
        {
            Content = "Offline Configuration",
            HorizontalAlignment = HorizontalAlignment.Right,
            [ToolTip.TipProperty] = "Create offline configuration files for devices",
            VerticalAlignment = VerticalAlignment.Top,
            [!Button.CommandProperty] = new Binding("OpenOfflineProductScreenCommand"),
            Classes = { "heavy" },
            Height = 32
        });

        actionPanel.Children.Add(new Button
        {
            Content = "Manual Input",
            Classes = { "heavy" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            [!Button.CommandProperty] = new Binding("OpenManualDeviceListCommand"),
            Height = 32
        });

        // Both the label and the command come from the view model, so this button's text can
        // change at run time.
        var discoverButton = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("DiscoverButtonText"),
            Classes = { "heavy" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            [!Button.CommandProperty] = new Binding("OpenDiscoveredDevicesCommand"),
            Height = 32
        };
        // The accent class is toggled from IsAnyDiscoverableDevice, so the button's emphasis follows view
        // model state while its text and command are bound separately.
        discoverButton.BindClass("accent", new Binding("IsAnyDiscoverableDevice"), null);
        actionPanel.Children.Add(discoverButton);

        // A NameScope is created and registered by hand, because no XAML loader builds one. Once
        // Complete is called the scope is finished, so "DataGrid" resolves in name lookups on this
        // view.
        var nameScope = new NameScope();
        nameScope.Register("DataGrid", DataGrid);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Looks the key up through this control's resources, including the dictionary merged at
    /// start-up. A missing key or a value that is not a Geometry gives a PathIcon with null Data,
    /// which draws nothing.
    /// </summary>
    private PathIcon CreateResourceIcon(string resourceKey) =>
        new() { Data = this.FindResource(resourceKey) as Geometry };

    /// <summary>
    /// A project of the project filter: its name.
    /// </summary>
    private static Control BuildProjectItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };

    /// <summary>
    /// A tag of the tag filter: its colour and name.
    /// </summary>
    private static Control BuildTagItem() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), [!Border.BackgroundProperty] = new Binding("ColorOrDefault") },
            new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") }
        }
    };

    /// <summary>
    /// Double-tapping a row runs the same ConfigureDevicesCommand used by the Configure &gt;
    /// Settings menu entry, on whatever the view model holds as its selection.
    /// </summary>
    private void InputElement_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ConnectedDeviceListViewModel viewModel) return;

        // Sources that are not Visuals are ignored, since the row search below walks the visual
        // tree.
        if (e.Source is not Avalonia.Visual source) return;

        // Headers and empty grid space have no DataGridRow ancestor, so only taps that land on a
        // row continue past this point.
        var row = source.FindAncestorOfType<DataGridRow>();
        if (row == null)
        {
            // Double tapped on empty area - do nothing
            return;
        }

        // Checking CanExecute first means a double tap does nothing while the command is disabled,
        // for example with nothing selected, instead of calling Execute anyway.
        if (viewModel.ConfigureDevicesCommand.CanExecute(null))
        {
            viewModel.ConfigureDevicesCommand.Execute(null);
        }
    }
}
