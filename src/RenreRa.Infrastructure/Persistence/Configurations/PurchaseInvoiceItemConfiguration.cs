/*
 * Maps the purchase invoice line entity onto table tbl_fin_purchase_invoice_item for Entity
 * Framework Core, fixing column names, unsigned integer key types, decimal precisions and
 * defaults. Each line refers to its invoice, item, unit and GST rate through foreign keys that
 * refuse deletion of a referenced row. An index on invoice_id supports loading all lines of one
 * invoice.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class PurchaseInvoiceItemConfiguration : IEntityTypeConfiguration<RenreRa.Domain.Entities.PurchaseInvoiceItem>
{
    public void Configure(EntityTypeBuilder<RenreRa.Domain.Entities.PurchaseInvoiceItem> builder)
    {
        builder.ToTable("tbl_fin_purchase_invoice_item");
        builder.HasKey(x => x.Id);
        // No column name is given for Id, so EF Core's convention names the column after the
        // property itself.
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");
        builder.Property(x => x.InvoiceId).HasColumnName("invoice_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.LineNo).HasColumnName("line_no").HasColumnType("int unsigned");
        builder.Property(x => x.ItemId).HasColumnName("item_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.HsnSac).HasColumnName("hsn_sac").HasMaxLength(10);
        // Quantity keeps three decimal places and up to 12 integer digits, so 1.25 units is stored
        // as 1.250, while the money columns below keep two places.
        builder.Property(x => x.Qty).HasColumnName("qty").HasPrecision(15, 3);
        builder.Property(x => x.UnitId).HasColumnName("unit_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.Rate).HasColumnName("rate").HasPrecision(15, 2);
        builder.Property(x => x.DiscountAmount).HasColumnName("discount_amount").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.TaxableValue).HasColumnName("taxable_value").HasPrecision(15, 2);
        builder.Property(x => x.GstRateId).HasColumnName("gst_rate_id").HasColumnType("bigint unsigned");
        // Rates use precision (5,2), which caps them at 999.99; a rate of 9 is stored as 9.00. The
        // database default of 0 applies when EF inserts the CLR default 0m.
        builder.Property(x => x.CgstRate).HasColumnName("cgst_rate").HasPrecision(5, 2).HasDefaultValue(0m);
        builder.Property(x => x.SgstRate).HasColumnName("sgst_rate").HasPrecision(5, 2).HasDefaultValue(0m);
        builder.Property(x => x.IgstRate).HasColumnName("igst_rate").HasPrecision(5, 2).HasDefaultValue(0m);
        builder.Property(x => x.CgstAmount).HasColumnName("cgst_amount").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.SgstAmount).HasColumnName("sgst_amount").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.IgstAmount).HasColumnName("igst_amount").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.LineTotal).HasColumnName("line_total").HasPrecision(15, 2);

        // Relationships are declared without navigation properties. Restrict makes deleting an
        // invoice, item, unit or GST rate fail while any line still refers to it, rather than
        // cascading the delete to the lines.
        builder.HasOne<RenreRa.Domain.Entities.PurchaseInvoice>().WithMany().HasForeignKey(x => x.InvoiceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<RenreRa.Domain.Entities.Item>().WithMany().HasForeignKey(x => x.ItemId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<RenreRa.Domain.Entities.Unit>().WithMany().HasForeignKey(x => x.UnitId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<RenreRa.Domain.Entities.GstRate>().WithMany().HasForeignKey(x => x.GstRateId).OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(x => x.InvoiceId);
    }
}
