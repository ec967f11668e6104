/*
 * Maps ChequePrintConfig to tbl_fin_cheque_print_config. For one bank ledger it stores X/Y
 * positions for the date, payee, amount in figures and account-payee mark, positions for the
 * amount in words with a second-line Y, and the cheque's width and height in millimetres.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class ChequePrintConfigConfiguration : IEntityTypeConfiguration<ChequePrintConfig>
{
    public void Configure(EntityTypeBuilder<ChequePrintConfig> builder)
    {
        builder.ToTable("tbl_fin_cheque_print_config");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.BankLedgerId).HasColumnName("bank_ledger_id").HasColumnType("bigint unsigned");
        // Every position and size is decimal(6,2), so a value can have up to four digits before
        // the point, at most 9999.99.
        builder.Property(x => x.DateX).HasColumnName("date_x").HasColumnType("decimal(6,2)");
        builder.Property(x => x.DateY).HasColumnName("date_y").HasColumnType("decimal(6,2)");
        builder.Property(x => x.PayeeX).HasColumnName("payee_x").HasColumnType("decimal(6,2)");
        builder.Property(x => x.PayeeY).HasColumnName("payee_y").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AmountWordsX).HasColumnName("amount_words_x").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AmountWordsY).HasColumnName("amount_words_y").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AmountWordsLine2Y).HasColumnName("amount_words_line2_y").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AmountFiguresX).HasColumnName("amount_figures_x").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AmountFiguresY).HasColumnName("amount_figures_y").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AcPayeeX).HasColumnName("ac_payee_x").HasColumnType("decimal(6,2)");
        builder.Property(x => x.AcPayeeY).HasColumnName("ac_payee_y").HasColumnType("decimal(6,2)");
        builder.Property(x => x.ChequeWidthMm).HasColumnName("cheque_width_mm").HasColumnType("decimal(6,2)");
        builder.Property(x => x.ChequeHeightMm).HasColumnName("cheque_height_mm").HasColumnType("decimal(6,2)");

        // Unlike the other relationships in these configurations, this one cascades: deleting the
        // bank ledger removes its print settings. The unique index allows at most one
        // configuration per bank ledger.
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.BankLedgerId).OnDelete(DeleteBehavior.Cascade);
        builder.HasIndex(x => x.BankLedgerId).IsUnique();
    }
}
