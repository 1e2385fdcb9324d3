using System;

namespace RenneZa.Device.App.Helpers;

/// <summary>
/// Fixed web addresses for the product list, product support and a programming tool download, each
/// built as a new Uri on every read.
/// </summary>
public static class UrlHelper
{
	public static Uri AllProductsPage => new Uri("https://www.vendor.example/all-products/");
	public static Uri ProductSupportPage => new Uri("https://www.vendor.example/product-support/");
	public static Uri VikingIPProgrammingDownloadPage => new Uri("https://updates.example/_install/IPProgramming.zip");
}
