/*
 * Checks whether a master password is valid and describes its problem as text.
 */
namespace RenneZa.Device.App.Services;

public interface IMasterPasswordService
{
    public bool IsPasswordValid(string password);

    public string GetPasswordProblem(string password);
}
