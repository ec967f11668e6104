/*
 * Holds a company's inventory item master. It carries identification, primary and alternate units,
 * tax references, price points, opening stock, stock-level thresholds, and batch, serial and
 * expiry flags.
 */
namespace RenreRa.Domain.Entities;

public class Item
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long? CategoryId { get; set; }
    public long? BrandId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long UnitId { get; set; }
    public long? AltUnitId { get; set; }
    /// <summary>
    /// Defaults to 1.0000m, a neutral factor that leaves a quantity unchanged whether it is
    /// multiplied or divided.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1.0000m;
    public string? HsnSac { get; set; }
    public long? GstRateId { get; set; }
    public decimal? PurchaseRate { get; set; }
    public decimal? SalesRate { get; set; }
    public decimal? Mrp { get; set; }
    /// <summary>
    /// Opening quantity and rate default to zero, so an item with no opening stock needs neither
    /// set.
    /// </summary>
    public decimal OpeningQty { get; set; }
    public decimal OpeningRate { get; set; }
    public decimal? MinStock { get; set; }
    public decimal? MaxStock { get; set; }
    public decimal? ReorderLevel { get; set; }
    public string? Barcode { get; set; }
    public bool BatchApplicable { get; set; }
    public bool SerialApplicable { get; set; }
    public bool ExpiryApplicable { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Optional link to a MigrationBatch row, the same reference LedgerOpeningBalance carries.
    /// </summary>
    public long? MigrationBatchId { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
