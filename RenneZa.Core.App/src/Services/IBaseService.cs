namespace RenneZa.Core.App.Services;

/// <summary>
/// Marks the program's services; each registers itself with the messenger (see BaseService).
/// </summary>
public interface IBaseService
{
}
