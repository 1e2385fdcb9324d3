/*
 * Describes a tag that can be put on devices: a name, an identity that also gives its file name,
 * an order number and a colour stored as text but shown as a brush. New tags get a numbered name
 * and a random, partly transparent colour. The colour generator is shared by every tag and locked,
 * so concurrent callers cannot interleave on its Random or its call count.
 */
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace RenneZa.Device.App.Models;

public partial class TagModel : ObservableObject
{
    static Regex LastTokenRegex = LastIdentifierRegex();
    /// <summary>
    /// Shared by all instances and only ever incremented, so successive NewTag reads are named
    /// Tag1, Tag2 and so on.
    /// </summary>
    static int counter = 0;

    public TagModel()
    {
        ToolTip = Name;
        ColorOrDefault = RandomBrush;
        IsChecked = true;
    }

    /// <summary>
    /// Each read builds a new tag, so reading the property twice gives two tags with different
    /// numbers and ids.
    /// </summary>
    public static TagModel NewTag
    {
        get
        {
            return new TagModel
            {
                Name = "Tag" + ++counter
            };
        }
    }

    /// <summary>
    /// Each new tag gets a fresh id; a deserialised tag has it overwritten by the stored value
    /// through this setter.
    /// </summary>
    public Guid? Id { get; set; } = Guid.NewGuid();
    public int Sequence { get; set; }
    [JsonIgnore] public string FileName => $"{Id}.json";

    /// <summary>
    /// The tag's colour as stored, #AARRGGBB; the brushes are not stored themselves.
    /// </summary>
    public string TagColor
    {
        // The brushes are JSON-ignored, so the colour is serialised only through this string;
        // setting it replaces ColorOrDefault, and an unparsable string throws from Color.Parse.
        get => ColorOrDefault.Color.ToString();
        set => ColorOrDefault = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(value));
    }

    #region IsChecked

    public bool IsChecked
    {
        get => _IsChecked;
        set => SetProperty(ref _IsChecked, value, nameof(IsChecked));
    }
    bool _IsChecked;

    #endregion

    #region Name

    public string? Name
    {
        get => _Name;
        set => SetProperty(ref _Name, value, nameof(Name));
    }
    string? _Name;

    #endregion

    #region ScreenColor

    [JsonIgnore]
    public ImmutableSolidColorBrush? ScreenColor
    {
        get => _ScreenColor;
        set => SetProperty(ref _ScreenColor, value, nameof(ScreenColor));
    }
    ImmutableSolidColorBrush? _ScreenColor;

    #endregion

    #region ColorOrDefault

    [JsonIgnore]
    public ImmutableSolidColorBrush ColorOrDefault
    {
        get => _ColorOrDefault;
        set => SetProperty(ref _ColorOrDefault, value, nameof(ColorOrDefault));
    }
    ImmutableSolidColorBrush _ColorOrDefault;

    #endregion

    #region ToolTip

    public string? ToolTip
    {
        get => _ToolTip;
        private set => SetProperty(ref _ToolTip, value, nameof(ToolTip));
    }
    string? _ToolTip;

    #endregion
    /// <summary>
    /// A new brush is built on each read; 38 fills the alpha position ahead of the six generated
    /// hex digits.
    /// </summary>
    [JsonIgnore]
    public ImmutableSolidColorBrush RandomBrush => new ImmutableSolidColorBrush(Color.Parse($"#38{GenerateTagColor()}"));

    static readonly Random random = new();

    public static string GenerateTagColor()
    {
        lock (random)
        {
            // The upper bound is exclusive, so values run from 0 to 0xFFFFFF, and x6 pads them to
            // six lowercase digits, so 255 gives 0000ff.
            var result = random.Next(0, 0x10000 * 0x100).ToString("x6");
            // Only the first call in the process returns the fixed colour; every later call
            // returns the random value.
            if (count++ == 0)
            {
                result = "C67BAE";
            }

            return result;
        }
    }

    static int count;

    [GeneratedRegex(@"^(.*)(\d+)$")]
    private static partial Regex LastIdentifierRegex();
}
