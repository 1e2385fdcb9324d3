using System.Reflection;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace RenneZa.Tests;

/// <summary>
/// The file pickers of a window given to <see cref="Use"/>: the open picker gives <see cref="Open"/>,
/// the save picker <see cref="Save"/> (headless windows have no pickers of their own). One proxy
/// stands for the provider, the files and the folders.
/// </summary>
public class PickedFiles : DispatchProxy
{
    public static string? Open { get; set; }
    public static string? Save { get; set; }

    private string _path = "";

    /// <summary>The window's storage provider, which TopLevel keeps once made (set here before it is).</summary>
    public static void Use(TopLevel window) =>
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, Create<IStorageProvider>(""));

    private static T Create<T>(string path)
    {
        var item = Create<T, PickedFiles>();
        ((PickedFiles)(object)item!)._path = path;
        return item;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Open == null ? [] : [Create<IStorageFile>(Open)]),
        "SaveFilePickerAsync" => Task.FromResult(Save == null ? null : Create<IStorageFile>(Save)),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(Create<IStorageFolder>(((Uri)args![0]!).LocalPath)),
        "get_Path" => new Uri(Path.GetFullPath(_path)),
        "get_Name" => Path.GetFileName(_path),
        "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(_path)),
        "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(_path)),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name)
    };
}
