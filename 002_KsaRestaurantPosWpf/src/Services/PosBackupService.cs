/*
 * Defines the data shapes for a point-of-sale backup result. Categories and products are plain
 * settable records with defaults. The result holds a success flag or an error, a file name,
 * counts, and the category and product lists.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KsaRestaurantPos.Wpf.Services;

public class PosCategoryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Null marks a category that has no parent.
    /// </summary>
    public string? ParentId { get; set; }
}

public class PosProductDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameLocal { get; set; } = "";
    public string Category { get; set; } = "";
    public string Group { get; set; } = "";
    public string Unit { get; set; } = "Nos";
    public double Packing { get; set; } = 1;
    /// <summary>
    /// By default a product is taxed at 15%, its rates include tax, and it is counted in single
    /// units ("Nos", with packing 1).
    /// </summary>
    public double Tax { get; set; } = 15;
    public bool TaxInclusive { get; set; } = true;
    public bool RateInclusiveTax { get; set; } = true;
    public double PurchRate { get; set; } = 0;
    public double Cost { get; set; } = 0;
    public double SaleRate { get; set; } = 0;
    public string Barcode { get; set; } = "";
    public string ItemType { get; set; } = "inventory";
    public string Kitchen { get; set; } = "";
    public string? Image { get; set; }
    /// <summary>
    /// This is true when Image holds any non-empty text. It is computed from Image, not stored on
    /// its own.
    /// </summary>
    public bool HasImage => !string.IsNullOrEmpty(Image);
}

public class PosBackupResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? FileName { get; set; }
    public int TotalCategories { get; set; }
    public int TotalProducts { get; set; }
    public int TotalImages { get; set; }
    /// <summary>
    /// Both lists start empty, so a result built without data still has lists to enumerate. The
    /// Total counters are set on their own and are not derived from these lists.
    /// </summary>
    public List<PosCategoryDto> Categories { get; set; } = new();
    public List<PosProductDto> Items { get; set; } = new();
}
