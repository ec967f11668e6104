/*
 * Maps PaymentAllocation, an amount linking a Payment to a PurchaseInvoice, onto
 * tbl_fin_payment_allocation, and restricts both links so that an allocation blocks deletion of
 * either side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class PaymentAllocationConfiguration : IEntityTypeConfiguration<PaymentAllocation>
{
    public void Configure(EntityTypeBuilder<PaymentAllocation> builder)
    {
        builder.ToTable("tbl_fin_payment_allocation");

        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.PaymentId)
            .HasColumnName("payment_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.PurchaseInvoiceId)
            .HasColumnName("purchase_invoice_id")
            .HasColumnType("bigint unsigned");

        // Precision 15 with scale 2 allows 13 digits before the point and 2 after, so the largest
        // value is 9999999999999.99.
        builder.Property(x => x.AllocatedAmount)
            .HasColumnName("allocated_amount")
            .HasPrecision(15, 2);

        // No database default is set here, so created_at holds whatever value the entity carries
        // when it is saved.
        builder.Property(x => x.CreatedAt).HasColumnName("created_at");

        builder.HasOne<Payment>()
            .WithMany()
            .HasForeignKey(x => x.PaymentId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<PurchaseInvoice>()
            .WithMany()
            .HasForeignKey(x => x.PurchaseInvoiceId)
            .OnDelete(DeleteBehavior.Restrict);

        // These are two separate non-unique indexes, so one payment can be split across several
        // invoices and one invoice can be paid by several payments.
        builder.HasIndex(x => x.PaymentId);
        builder.HasIndex(x => x.PurchaseInvoiceId);
    }
}
