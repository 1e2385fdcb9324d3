/*
 * Empty class with no members; only its type is available.
 */
namespace RenneZa.Device.Common;

public class ParameterUpdate
{
}
