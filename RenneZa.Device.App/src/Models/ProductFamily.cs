namespace RenneZa.Device.App.Models;

/// <summary>
/// A firmware family (an Assets/Products file) and its products; Name is the firmware name the
/// units report.
/// </summary>
public class ProductFamily
{
    public string Name { get; set; } = string.Empty;
    public bool IsSupported { get; set; }
    public List<Product>? Products { get; set; }
}

public class Product
{
    public string Name { get; set; } = string.Empty;
    public string? FirmwareName { get; set; }
    /// <summary>
    /// Null matches any product code of the family.
    /// </summary>
    public byte? ProductCode { get; set; }
    /// <summary>
    /// Offered in the offline product choice; a product file may hide it.
    /// </summary>
    public bool IsVisible { get; set; } = true;
}
