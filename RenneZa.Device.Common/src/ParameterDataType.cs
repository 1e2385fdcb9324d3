/*
 * Parameter value kinds; Unknown sits at 3, not last, and Bool is the default.
 */
namespace RenneZa.Device.Common;

public enum ParameterDataType
{
    Bool,
    Ascii,
    Binary,
    Unknown,
    IpAddress,
    Numeric,
    NonVolatile,
    HexOrBinary
}
