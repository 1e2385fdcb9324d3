namespace RenneZa.Core.App.Services;

/// <summary>
/// The program's app-data folder, under which its services keep their files.
/// </summary>
public interface IDefaultDirectory
{
    string AppDirectory { get; }
}
