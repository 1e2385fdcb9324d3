/*
 * Produces a random password string whose length defaults to 8.
 */
namespace RenneZa.Device.Common;

public interface IRandomPasswordService
{
    string GenerateRandomPassword(int length = 8);
}
