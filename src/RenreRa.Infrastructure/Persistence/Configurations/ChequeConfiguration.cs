/*
 * Maps Cheque rows to tbl_fin_cheque. Each row records a cheque's number, date, bank, party
 * ledger, amount and status, along with the record it came from and an optional voucher in
 * clearing_voucher_id. Direction and Status are stored through the HasLowercaseStringConversion
 * helper in text columns of up to 20 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class ChequeConfiguration : IEntityTypeConfiguration<Cheque>
{
    public void Configure(EntityTypeBuilder<Cheque> builder)
    {
        builder.ToTable("tbl_fin_cheque");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.CompanyId).HasColumnName("company_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.Direction).HasColumnName("direction").HasLowercaseStringConversion().HasMaxLength(20);
        builder.Property(x => x.ChequeNumber).HasColumnName("cheque_number").HasMaxLength(30).IsRequired();
        builder.Property(x => x.ChequeDate).HasColumnName("cheque_date");
        builder.Property(x => x.BankName).HasColumnName("bank_name").HasMaxLength(120);
        builder.Property(x => x.PartyLedgerId).HasColumnName("party_ledger_id").HasColumnType("bigint unsigned");
        // HasPrecision(15, 2) produces the same decimal(15,2) shape that other amount columns
        // declare through their column type.
        builder.Property(x => x.Amount).HasColumnName("amount").HasPrecision(15, 2);
        builder.Property(x => x.IsPdc).HasColumnName("is_pdc").HasDefaultValue(false);
        builder.Property(x => x.Status).HasColumnName("status").HasLowercaseStringConversion().HasMaxLength(20);
        // source_type and source_id point to the originating record without a foreign key, so the
        // database does not check that the source exists.
        builder.Property(x => x.SourceType).HasColumnName("source_type").HasMaxLength(20).IsRequired();
        builder.Property(x => x.SourceId).HasColumnName("source_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.ClearingVoucherId).HasColumnName("clearing_voucher_id").HasColumnType("bigint unsigned");

        builder.Property(x => x.CreatedBy).HasColumnName("created_by").HasColumnType("bigint unsigned");
        builder.Property(x => x.CreatedAt).HasColumnName("created_at");
        builder.Property(x => x.UpdatedAt).HasColumnName("updated_at");

        builder.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.PartyLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Voucher>().WithMany().HasForeignKey(x => x.ClearingVoucherId).OnDelete(DeleteBehavior.Restrict);
        // This composite index serves lookups that filter on company first, then direction and
        // status. A query that filters only on status cannot use its leading column.
        builder.HasIndex(x => new { x.CompanyId, x.Direction, x.Status });
        builder.HasIndex(x => new { x.SourceType, x.SourceId });
    }
}
