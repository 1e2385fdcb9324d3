/*
 * Builds the device debug window in code: a device picker, a grid of device command buttons,
 * EEPROM, register and flash access panels, and a filterable log grid with log controls. The
 * controls reach the view model through path bindings against the window's DataContext, so
 * commands, selections and values flow through those bindings rather than event handlers. Static
 * helpers build the repeated shapes, and most command buttons bind IsEnabled to IsConnected.
 * InitializeLayout registers "Root" and "DataGrid" in a hand-built name scope that is attached
 * only after the tree is built. Receive later uses that scope to find the log grid and scroll it
 * on the UI thread when a DebugScrollMessage arrives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using System.Collections;
using RenneZa.Core.App.Controls;
using RenneZa.Core.App.Converters;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views;

public partial class DeviceDebugWindow : Window, IRecipient<DebugScrollMessage>
{

    /// <summary>
    /// Used only in Receive, to record exceptions thrown by ScrollIntoView.
    /// </summary>
    private ILogger _logger;

    /// <summary>
    /// The constructor sets no DataContext, so every path binding below stays unresolved until a
    /// DataContext is assigned.
    /// </summary>
    public DeviceDebugWindow()
    {
        _logger = LogManager.GetCurrentClassLogger();
        // Must run before Receive can work, because the "DataGrid" name that FindControl looks up
        // only exists once InitializeLayout attaches its name scope.
        InitializeLayout();
    }

    /// <summary>
    /// Scrolls the log grid to the message's row (to the newest entry when it names none) when the
    /// message asks for it. The work is posted to the UI thread, so this can be called from any
    /// thread.
    /// </summary>
    public void Receive(DebugScrollMessage message)
    {
        // The posted operation is not awaited, so Receive returns at once, and the checks below
        // see the grid as it is when the work runs rather than when the message was sent.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Resolves through the NameScope registered in InitializeLayout and gives null if the
            // name is not found there.
            var dataGrid = this.FindControl<DataGrid>("DataGrid");

            // All four conditions must hold: the grid exists, its ItemsSource (the Logs binding)
            // is an IList, the list is non-empty so items[items.Count - 1] is in range, and the
            // message asks for scrolling; for example, with 3 log rows and a null Value it scrolls
            // to items[2].
            if (dataGrid != null && dataGrid.ItemsSource is IList items && items.Count > 0 && message.ToggleLogAutoScroll)
            {
                try
                {
                    // Null column scrolls only vertically; the horizontal position stays unchanged.
                    dataGrid.ScrollIntoView(message.Value ?? items[items.Count - 1], null);
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown, so a failed scroll does not escape
                    // into the dispatcher.
                    _logger.Error(e);
                }
            }
        });
    }

    /// <summary>
    /// Builds the whole tree top-down on a 7-row, 3-column root grid: the command grid sits in row
    /// 1, column 0; the log grid spans columns 1–2 and rows 0–5; row 6 holds the auto-scroll
    /// checkbox and the log buttons.
    /// </summary>
    private void InitializeLayout()
    {
        // Registrations go into this scope as controls are created; the scope is attached to the
        // window and completed only at the end of the method.
        var nameScope = new NameScope();

        Name = "Root";
        nameScope.Register("Root", this);
        // The window icon comes from the view model's VikingLogo property.
        this.Bind(IconProperty, new Binding("VikingLogo"));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Height = 750;
        // Manual sizing keeps the fixed 750 height instead of letting the window grow to fit its
        // content.
        SizeToContent = SizeToContent.Manual;
        Title = "Device Debug";

        // Row 1 is fixed at 450 and holds the whole command grid; column 1 is Auto and sizes to
        // the auto-scroll checkbox, its only child apart from the log grid, which spans it.
        var layoutRoot = new Grid
        {
            Margin = new Thickness(5),
            RowDefinitions = new RowDefinitions("Auto,450,Auto,Auto,Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
        };
        Content = layoutRoot;

        // device selection
        var devicePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        Grid.SetRow(devicePanel, 0);
        Grid.SetColumn(devicePanel, 0);
        devicePanel.Children.Add(new PathIcon { Data = IconHelper.DeviceIcon, Margin = new Thickness(5, 0, 0, 0) });
        var deviceComboBox = new ComboBox { Width = 325, Margin = new Thickness(0, 0, 0, 5) };
        deviceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        deviceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDevice"));
        // Each device is shown by its DisplayName instead of its ToString.
        deviceComboBox.DisplayMemberBinding = new Binding("DisplayName");
        devicePanel.Children.Add(deviceComboBox);
        layoutRoot.Children.Add(devicePanel);

        // device commands
        var commandGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,120,120"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,*")
        };
        Grid.SetRow(commandGrid, 1);
        Grid.SetColumn(commandGrid, 0);
        layoutRoot.Children.Add(commandGrid);

        var resetRemButton = new Button
        {
            Content = "Reset Rem",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5)
        };
        Grid.SetRow(resetRemButton, 0);
        Grid.SetColumn(resetRemButton, 0);
        commandGrid.Children.Add(resetRemButton);

        // These buttons go through CreateConnectedButton, so they are enabled only while
        // IsConnected is true.
        AddCommandButton(commandGrid, 0, 1, "Reset PIC", "ResetPicCommand", "Reset the phone processor");
        AddCommandButton(commandGrid, 0, 2, "Reboot Unit", "RebootUnitCommand", "Reset the ip and phone processors");
        AddCommandButton(commandGrid, 1, 0, "Init Flash", "InitFlashCommand", "Initialize flash");
        AddCommandButton(commandGrid, 1, 1, "Get Nonce", "GetNonceCommand", "(debugging) Request Nonce from PIC");
        AddCommandButton(commandGrid, 1, 2, "IP Command", "SendIpCommandCommand", "Send IP Command");

        // Unlike the command buttons, this toggle has no IsConnected binding, so the option can be
        // set while disconnected.
        var readPicToggle = new ToggleButton
        {
            Content = "Read PIC",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5)
        };
        Grid.SetRow(readPicToggle, 2);
        Grid.SetColumn(readPicToggle, 0);
        ToolTip.SetTip(readPicToggle, "Read the PIC data automatically when connecting");
        // Two-way by default for IsChecked, so toggling writes Options.IsReadPic back to the
        // view model.
        readPicToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Options.IsReadPic"));
        commandGrid.Children.Add(readPicToggle);

        // The label, tooltip and command of each action button all come from the view-model object
        // at the given path, such as PrimaryAction.
        AddActionButton(commandGrid, 2, 1, "PrimaryAction", "PrimaryActionCommand");
        AddActionButton(commandGrid, 2, 2, "SecondaryAction", "SecondaryActionCommand");

        // The raw ASD command the IP Command button sends; the answer goes to the log.
        var ipCommandTextBox = new TextBox { PlaceholderText = "IP command, e.g. ID", Margin = new Thickness(5) };
        // Row 4 sits below the EEPROM and register boxes, and the three-column span gives the text
        // box the full width of the command grid.
        Grid.SetRow(ipCommandTextBox, 4);
        Grid.SetColumn(ipCommandTextBox, 0);
        Grid.SetColumnSpan(ipCommandTextBox, 3);
        ipCommandTextBox.Bind(TextBox.TextProperty, new Binding("IpCommand"));
        commandGrid.Children.Add(ipCommandTextBox);

        // eeprom access
        var eepromBox = CreateGroupBox();
        Grid.SetRow(eepromBox, 3);
        Grid.SetColumn(eepromBox, 0);
        var eepromPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 5 };
        eepromBox.Content = eepromPanel;
        var eepromAddressComboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        eepromAddressComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedEepromAddress"));
        // ByteValues feeds the EEPROM, register and both flash byte selectors alike.
        eepromAddressComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ByteValues"));
        eepromPanel.Children.Add(eepromAddressComboBox);
        eepromPanel.Children.Add(CreateValueEditor("EepromValue"));
        eepromPanel.Children.Add(CreateReadWriteButtons("ReadEepromCommand", "WriteEepromCommand"));
        commandGrid.Children.Add(eepromBox);

        // register access
        var registerBox = CreateGroupBox();
        Grid.SetRow(registerBox, 3);
        Grid.SetColumn(registerBox, 1);
        // Spanning columns 1–2 places the register box beside the EEPROM box in the same row.
        Grid.SetColumnSpan(registerBox, 2);
        var registerPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 5 };
        registerBox.Content = registerPanel;
        // Two equal star columns split the width between the register page selector and the
        // register address selector.
        var registerAddressGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var registerPageComboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(registerPageComboBox, 0);
        registerPageComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRegisterPage"));
        registerPageComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("RegisterPages"));
        registerAddressGrid.Children.Add(registerPageComboBox);
        var registerAddressComboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(registerAddressComboBox, 1);
        registerAddressComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRegisterAddress"));
        registerAddressComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ByteValues"));
        registerAddressGrid.Children.Add(registerAddressComboBox);
        registerPanel.Children.Add(registerAddressGrid);
        registerPanel.Children.Add(CreateValueEditor("RegisterValue"));
        registerPanel.Children.Add(CreateReadWriteButtons("ReadRegisterCommand", "WriteRegisterCommand"));
        commandGrid.Children.Add(registerBox);

        // flash access
        var flashBox = CreateGroupBox();
        Grid.SetColumn(flashBox, 0);
        Grid.SetColumnSpan(flashBox, 3);
        Grid.SetRow(flashBox, 6);
        // Row 0 holds the clipboard buttons, row 1 the FlashData items, row 2 the address
        // selectors and row 3 the Hex flag and read/write buttons.
        var flashGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(5)
        };
        flashBox.Content = flashGrid;

        // The 5-pixel middle column is the gap between the two equal-width clipboard buttons.
        var clipboardGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,5,*") };
        Grid.SetRow(clipboardGrid, 0);
        Grid.SetColumn(clipboardGrid, 0);
        Grid.SetColumnSpan(clipboardGrid, 4);
        var copyFlashButton = new Button { Content = "Copy Flash Data", HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(copyFlashButton, 0);
        copyFlashButton.Bind(Button.CommandProperty, new Binding("CopyFlashDataCommand"));
        clipboardGrid.Children.Add(copyFlashButton);
        var pasteFlashButton = new Button { Content = "Paste Flash Data", HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(pasteFlashButton, 2);
        pasteFlashButton.Bind(Button.CommandProperty, new Binding("PasteFlashDataCommand"));
        clipboardGrid.Children.Add(pasteFlashButton);
        flashGrid.Children.Add(clipboardGrid);

        // No ItemTemplate is set here, so how each FlashData entry is shown depends on the data
        // templates in scope or on the item itself.
        var flashDataItems = new ItemsControl();
        Grid.SetRow(flashDataItems, 1);
        Grid.SetColumn(flashDataItems, 0);
        Grid.SetColumnSpan(flashDataItems, 4);
        flashDataItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("FlashData"));
        flashGrid.Children.Add(flashDataItems);

        var addressLabel = new Label
        {
            Content = "Address",
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(addressLabel, 2);
        Grid.SetColumn(addressLabel, 0);
        flashGrid.Children.Add(addressLabel);

        // Page, high byte and low byte sit in columns 1–3 after the label; the last selector has
        // no right margin because it is the final column.
        AddFlashAddressComboBox(flashGrid, 1, "SelectedFlashPage", "FlashPages", new Thickness(0, 5, 5, 5));
        AddFlashAddressComboBox(flashGrid, 2, "SelectedFlashAddressHigh", "ByteValues", new Thickness(0, 5, 5, 5));
        AddFlashAddressComboBox(flashGrid, 3, "SelectedFlashAddressLow", "ByteValues", new Thickness(0, 5, 0, 5));

        var flashActionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,*") };
        Grid.SetRow(flashActionGrid, 3);
        Grid.SetColumn(flashActionGrid, 0);
        Grid.SetColumnSpan(flashActionGrid, 4);
        var flashHexPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        Grid.SetColumn(flashHexPanel, 0);
        flashHexPanel.Children.Add(new TextBlock { Text = "Hex", VerticalAlignment = VerticalAlignment.Center });
        var flashHexCheckBox = new CheckBox();
        flashHexCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFlashHex"));
        flashHexPanel.Children.Add(flashHexCheckBox);
        flashActionGrid.Children.Add(flashHexPanel);
        // Only the flash read and write buttons depend on IsConnected; the copy and paste buttons
        // above have no such binding.
        var readFlashButton = CreateConnectedButton("Read Flash", "ReadFlashCommand");
        Grid.SetColumn(readFlashButton, 1);
        flashActionGrid.Children.Add(readFlashButton);
        var writeFlashButton = CreateConnectedButton("Write Flash", "WriteFlashCommand");
        Grid.SetColumn(writeFlashButton, 2);
        flashActionGrid.Children.Add(writeFlashButton);
        flashGrid.Children.Add(flashActionGrid);

        commandGrid.Children.Add(flashBox);

        // device log
        var logGrid = new DataGrid
        {
            Name = "DataGrid",
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 5),
            CanUserResizeColumns = true,
            IsReadOnly = true
        };
        // Setting Name alone does not make the grid findable, because the window uses this
        // hand-built scope; without this registration, FindControl in Receive returns null and no
        // scrolling happens.
        nameScope.Register("DataGrid", logGrid);
        Grid.SetColumn(logGrid, 1);
        Grid.SetColumnSpan(logGrid, 2);
        Grid.SetRow(logGrid, 0);
        Grid.SetRowSpan(logGrid, 6);
        // Receive only scrolls when the bound Logs collection implements IList.
        logGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Logs"));

        // The time format keeps milliseconds, so a row reads like 14:03:07.250.
        logGrid.Columns.Add(new DataGridTextColumn
        {
            Binding = new Binding("Date") { StringFormat = "{0:HH:mm:ss.fff}" },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = new TextBlock { Text = "Log Time" }
        });

        var sourceHeader = new FilterableColumnHeader { HeaderText = "Source" };
        // With Source = this, the path is resolved from the window, so the header reaches the view
        // model through the window's DataContext whatever its own DataContext is; FallbackValue =
        // null leaves FilterModel null while the path cannot be resolved.
        sourceHeader.Bind(FilterableColumnHeader.FilterModelProperty, new Binding("DataContext.SourceFilter") { Source = this, FallbackValue = null });
        logGrid.Columns.Add(new DataGridTextColumn
        {
            Binding = new Binding("Source"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Header = sourceHeader
        });

        var messageHeader = new FilterableColumnHeader { HeaderText = "Message" };
        messageHeader.Bind(FilterableColumnHeader.FilterModelProperty, new Binding("DataContext.MessageFilter") { Source = this, FallbackValue = null });
        // With star weights 1, 1 and 4, the message column gets four sixths of the width.
        logGrid.Columns.Add(new DataGridTextColumn
        {
            Binding = new Binding("Message"),
            Width = new DataGridLength(4, DataGridLengthUnitType.Star),
            Header = messageHeader
        });
        layoutRoot.Children.Add(logGrid);

        var autoScrollPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 5) };
        Grid.SetColumn(autoScrollPanel, 1);
        Grid.SetRow(autoScrollPanel, 6);
        var autoScrollCheckBox = new CheckBox { Content = "Auto Scroll to Bottom" };
        // Receive reads the scroll flag from the message, not from this checkbox; the checkbox
        // only writes the view model's ToggleLogAutoScroll.
        autoScrollCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("ToggleLogAutoScroll"));
        autoScrollPanel.Children.Add(autoScrollCheckBox);
        layoutRoot.Children.Add(autoScrollPanel);

        // Right alignment pushes the log buttons to the far edge of column 2, opposite the
        // checkbox in column 1.
        var logActionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 5,
            Margin = new Thickness(0, 0, 0, 5)
        };
        Grid.SetColumn(logActionPanel, 2);
        Grid.SetRow(logActionPanel, 6);
        var clearLogsButton = new Button { Content = "Clear Logs" };
        clearLogsButton.Bind(Button.CommandProperty, new Binding("ClearLogsCommand"));
        ToolTip.SetTip(clearLogsButton, "Clear device's log from current window.");
        logActionPanel.Children.Add(clearLogsButton);
        var exportLogsButton = new Button { Content = "Export Logs" };
        exportLogsButton.Bind(Button.CommandProperty, new Binding("ExportLogsCommand"));
        ToolTip.SetTip(exportLogsButton, "Save the device's logs to a file.");
        logActionPanel.Children.Add(exportLogsButton);
        layoutRoot.Children.Add(logActionPanel);

        // The scope is attached and completed only after "Root" and "DataGrid" are both
        // registered, since Complete marks the scope as finished.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The content parameter is typed object, so callers can pass any content, although every
    /// caller here passes a string. The button is enabled only while IsConnected is true, and
    /// Button also takes the bound command's CanExecute into account.
    /// </summary>
    private static Button CreateConnectedButton(object content, string commandPath)
    {
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsConnected"));
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Wraps CreateConnectedButton with top alignment, a 5-pixel margin, a grid cell and a tooltip,
    /// then adds the button to the given grid.
    /// </summary>
    private static void AddCommandButton(Grid grid, int row, int column, string content, string commandPath, string toolTip)
    {
        var button = CreateConnectedButton(content, commandPath);
        button.VerticalAlignment = VerticalAlignment.Top;
        button.Margin = new Thickness(5);
        Grid.SetRow(button, row);
        Grid.SetColumn(button, column);
        ToolTip.SetTip(button, toolTip);
        grid.Children.Add(button);
    }

    /// <summary>
    /// The actionPath prefix builds the sub-paths, so "PrimaryAction" binds Content to
    /// PrimaryAction.Label and the tooltip to PrimaryAction.Description, while the command comes
    /// from the separate commandPath.
    /// </summary>
    private static void AddActionButton(Grid grid, int row, int column, string actionPath, string commandPath)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5)
        };
        Grid.SetRow(button, row);
        Grid.SetColumn(button, column);
        button.Bind(ContentControl.ContentProperty, new Binding($"{actionPath}.Label"));
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsConnected"));
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(ToolTip.TipProperty, new Binding($"{actionPath}.Description"));
        grid.Children.Add(button);
    }

    /// <summary>
    /// The border brush is a dynamic resource lookup, so it follows changes to the
    /// SystemBaseLowColor resource, for example when the theme changes.
    /// </summary>
    private static HeaderedContentControl CreateGroupBox()
    {
        var groupBox = new HeaderedContentControl
        {
            BorderThickness = new Thickness(1),
            Margin = new Thickness(5)
        };
        groupBox.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemBaseLowColor"));
        return groupBox;
    }

    /// <summary>
    /// The columns Auto,5,Auto,5,* give: the "Hx" label, a gap, the hex checkbox, a gap, and a text
    /// box that fills the rest; valuePath such as "EepromValue" yields bindings to
    /// EepromValue.IsHex, EepromValue.Text and EepromValue.HasError.
    /// </summary>
    private static Grid CreateValueEditor(string valuePath)
    {
        var editor = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,5,Auto,5,*") };

        var hexLabel = new TextBlock { Text = "Hx", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(hexLabel, 0);
        editor.Children.Add(hexLabel);

        var hexCheckBox = new CheckBox();
        Grid.SetColumn(hexCheckBox, 2);
        hexCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding($"{valuePath}.IsHex"));
        editor.Children.Add(hexCheckBox);

        var valueTextBox = new TextBox { MinWidth = 16 };
        Grid.SetColumn(valueTextBox, 4);
        valueTextBox.Bind(TextBox.TextProperty, new Binding($"{valuePath}.Text"));
        // This sets the unfocused border colour; ErrorConverter.IsErrorToBrush maps HasError to a
        // brush.
        valueTextBox.Bind(TemplatedControl.BorderBrushProperty, new Binding($"{valuePath}.HasError") { Converter = ErrorConverter.IsErrorToBrush });
        // While the box is focused, the brush on the template's PART_BorderElement is set by this
        // nested style through IsFocusedErrorToBrush, so the HasError state also shows in focus.
        valueTextBox.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus"))
        {
            Children =
            {
                new Style(x => x.Nesting().Template().OfType<Border>().Name("PART_BorderElement"))
                {
                    Setters =
                    {
                        new Setter(Border.BorderBrushProperty, new Binding($"{valuePath}.HasError") { Converter = ErrorConverter.IsFocusedErrorToBrush })
                    }
                }
            }
        });
        editor.Children.Add(valueTextBox);

        return editor;
    }

    /// <summary>
    /// Builds two equal-width Read and Write buttons, both gated on IsConnected, for the given
    /// command paths.
    /// </summary>
    private static Grid CreateReadWriteButtons(string readCommandPath, string writeCommandPath)
    {
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };

        var readButton = CreateConnectedButton("Rd", readCommandPath);
        Grid.SetColumn(readButton, 0);
        buttons.Children.Add(readButton);

        var writeButton = CreateConnectedButton("Wrt", writeCommandPath);
        Grid.SetColumn(writeButton, 1);
        buttons.Children.Add(writeButton);

        return buttons;
    }

    /// <summary>
    /// Every selector goes in row 2 of the flash grid; only the column, the margin and the two
    /// binding paths differ.
    /// </summary>
    private static void AddFlashAddressComboBox(Grid grid, int column, string selectedItemPath, string itemsSourcePath, Thickness margin)
    {
        var comboBox = new ComboBox { Margin = margin, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(comboBox, 2);
        Grid.SetColumn(comboBox, column);
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedItemPath));
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsSourcePath));
        grid.Children.Add(comboBox);
    }
}
