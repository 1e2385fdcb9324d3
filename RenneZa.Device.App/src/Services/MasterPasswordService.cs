/*
 * Checks a master password. A null problem means the password is valid; otherwise the first
 * failing rule's message is returned, checking empty first and then fewer than 8 characters.
 */
namespace RenneZa.Device.App.Services;

public class MasterPasswordService : IMasterPasswordService
{

    public bool IsPasswordValid(string password)
    {
        return GetPasswordProblem(password) == null;
    }

    public string GetPasswordProblem(string password)
    {
        if (string.IsNullOrEmpty(password))
            return "Password cannot be empty";

        if (password.Length < 8)
            return "Password must be at least 8 characters";

        return null;
    }
}
