/*
 * Maps BudgetLine rows to tbl_fin_budget_line, where each row holds one amount for one budget in
 * one period.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class BudgetLineConfiguration : IEntityTypeConfiguration<BudgetLine>
{
    public void Configure(EntityTypeBuilder<BudgetLine> builder)
    {
        builder.ToTable("tbl_fin_budget_line");
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.BudgetId).HasColumnName("budget_id").HasColumnType("bigint unsigned");
        // The column is fixed-width text of exactly seven characters.
        builder.Property(x => x.PeriodMonth).HasColumnName("period_month").HasMaxLength(7).IsFixedLength().IsRequired();
        builder.Property(x => x.Amount).HasColumnName("amount").HasColumnType("decimal(15,2)");

        builder.HasOne<Budget>().WithMany().HasForeignKey(x => x.BudgetId).OnDelete(DeleteBehavior.Restrict);
        // The unique index allows only one line per budget and period, so saving a second line for
        // the same pair fails. Together with Restrict, a budget cannot be deleted while it still
        // has lines.
        builder.HasIndex(x => new { x.BudgetId, x.PeriodMonth }).IsUnique();
    }
}
