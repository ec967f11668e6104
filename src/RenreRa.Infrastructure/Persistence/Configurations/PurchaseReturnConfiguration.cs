/*
 * Maps the purchase return header entity onto table tbl_fin_purchase_return for Entity Framework
 * Core, setting column names, unsigned key types, text lengths, money precision and defaults. A
 * return refers to its company, financial year, original purchase invoice, supplier ledger, godown
 * and accounting voucher. These foreign keys refuse deletion of any referenced row. Indexes allow
 * only one return per idempotency key within a company and support lookups by company and year and
 * by original invoice.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class PurchaseReturnConfiguration : IEntityTypeConfiguration<PurchaseReturn>
{
    public void Configure(EntityTypeBuilder<PurchaseReturn> builder)
    {
        builder.ToTable("tbl_fin_purchase_return");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasColumnType("bigint unsigned");
        builder.Property(x => x.CompanyId).HasColumnName("company_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.FinancialYearId).HasColumnName("financial_year_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.BranchId).HasColumnName("branch_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.OriginalInvoiceId).HasColumnName("original_invoice_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.ReturnNumber).HasColumnName("return_number").HasMaxLength(40);
        builder.Property(x => x.ReturnDate).HasColumnName("return_date");
        builder.Property(x => x.SupplierLedgerId).HasColumnName("supplier_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.SupplierGstin).HasColumnName("supplier_gstin").HasMaxLength(15);
        builder.Property(x => x.PlaceOfSupplyStateCode).HasColumnName("place_of_supply_state_code").HasMaxLength(2);
        builder.Property(x => x.GodownId).HasColumnName("godown_id").HasColumnType("bigint unsigned");
        // Reason is the only property here explicitly marked required, so a return cannot be saved
        // without one. It is limited to 255 characters.
        builder.Property(x => x.Reason).HasColumnName("reason").HasMaxLength(255).IsRequired();
        // Status is stored through HasLowercaseStringConversion in a column of at most 10
        // characters, so every VoucherStatus value must fit that length once converted. New rows
        // default to Draft.
        builder.Property(x => x.Status).HasColumnName("status").HasLowercaseStringConversion().HasMaxLength(10).HasDefaultValue(VoucherStatus.Draft);
        // The totals use (15,2), allowing up to 13 integer digits. Each one defaults to 0, so a
        // draft saved before its totals are computed stores 0 rather than needing a value.
        builder.Property(x => x.Subtotal).HasColumnName("subtotal").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.DiscountTotal).HasColumnName("discount_total").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.TaxableTotal).HasColumnName("taxable_total").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.CgstTotal).HasColumnName("cgst_total").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.SgstTotal).HasColumnName("sgst_total").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.IgstTotal).HasColumnName("igst_total").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.RoundOff).HasColumnName("round_off").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.GrandTotal).HasColumnName("grand_total").HasPrecision(15, 2).HasDefaultValue(0m);
        builder.Property(x => x.Narration).HasColumnName("narration").HasMaxLength(255);
        builder.Property(x => x.IdempotencyKey).HasColumnName("idempotency_key").HasMaxLength(100);
        // VoucherId, together with the posted and cancelled audit columns below, carries no
        // default. It is filled only by whatever code posts or cancels the return.
        builder.Property(x => x.VoucherId).HasColumnName("voucher_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.CreatedBy).HasColumnName("created_by").HasColumnType("bigint unsigned");
        builder.Property(x => x.CreatedAt).HasColumnName("created_at");
        builder.Property(x => x.PostedBy).HasColumnName("posted_by").HasColumnType("bigint unsigned");
        builder.Property(x => x.PostedAt).HasColumnName("posted_at");
        builder.Property(x => x.CancelledBy).HasColumnName("cancelled_by").HasColumnType("bigint unsigned");
        builder.Property(x => x.CancelledAt).HasColumnName("cancelled_at");
        builder.Property(x => x.CancelReason).HasColumnName("cancel_reason").HasMaxLength(255);

        builder.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<FinancialYear>().WithMany().HasForeignKey(x => x.FinancialYearId).OnDelete(DeleteBehavior.Restrict);
        // Restrict means a purchase invoice cannot be deleted while any return still names it as
        // the original invoice.
        builder.HasOne<PurchaseInvoice>().WithMany().HasForeignKey(x => x.OriginalInvoiceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.SupplierLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Godown>().WithMany().HasForeignKey(x => x.GodownId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Voucher>().WithMany().HasForeignKey(x => x.VoucherId).OnDelete(DeleteBehavior.Restrict);

        // This unique pair makes the database reject a second return that carries an idempotency
        // key already used in the same company, so a repeated submit cannot create a duplicate.
        // The same key may still recur in a different company.
        builder.HasIndex(x => new { x.CompanyId, x.IdempotencyKey }).IsUnique();
        builder.HasIndex(x => new { x.CompanyId, x.FinancialYearId });
        builder.HasIndex(x => x.OriginalInvoiceId);
    }
}
