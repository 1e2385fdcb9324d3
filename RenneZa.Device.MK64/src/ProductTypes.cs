/*
 * Holds eleven string constants, each five characters long, whose name is the letter P followed by
 * the value.
 */
namespace RenneZa.Device.MK64;

public class ProductTypes
{
    public const string PE16IP = "E16IP";
    public const string PK17IP = "K17IP";
    public const string PK1906 = "K1906";
    public const string P4TBIP = "4TBIP";
    public const string PTB410 = "TB410";
    public const string PTVPRE = "TVPRE";
    public const string P4TBIN= "4TBIN";
    public const string PKIOSK="KIOSK";
    public const string PK1902="K1902";
    public const string PE16TF="E16TF";
    public const string PE16PG="E16PG";
}
