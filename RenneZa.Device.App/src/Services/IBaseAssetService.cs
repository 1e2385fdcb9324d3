namespace RenneZa.Device.App.Services;

/// <summary>
/// Marks the services that read the program's embedded assets.
/// </summary>
public interface IBaseAssetService;
