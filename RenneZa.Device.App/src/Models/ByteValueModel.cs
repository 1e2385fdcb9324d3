using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.Models;

/// <summary>
/// One byte typed in the device debug window, as hex or decimal text; HasError while the text is no
/// byte.
/// </summary>
public partial class ByteValueModel : ObservableObject
{
    [ObservableProperty] private bool _isHex = true;
    [ObservableProperty] private string? _text;
    [ObservableProperty] private bool _hasError;

    public byte? Value => Parse(Text, IsHex);

    public void SetValue(byte value) => Text = IsHex ? value.ToString("X2") : value.ToString(CultureInfo.InvariantCulture);

    partial void OnTextChanged(string? value) => HasError = !string.IsNullOrEmpty(value) && Value is null;

    partial void OnIsHexChanged(bool value)
    {
        // The value stays the same when the base changes: "1F" becomes "31".
        if (Parse(Text, !value) is { } old)
            SetValue(old);
        else
            OnTextChanged(Text);
    }

    private static byte? Parse(string? text, bool isHex) =>
        byte.TryParse(text, isHex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
