/*
 * Maps the Budget entity onto the tbl_fin_budget table, giving each column its name and storing
 * every key column as an unsigned 64-bit integer so it matches the tables it references. Entity
 * Framework calls Configure while it builds the model. Besides the foreign keys, the database
 * enforces that each budget names a ledger or an account group.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class BudgetConfiguration : IEntityTypeConfiguration<Budget>
{
    public void Configure(EntityTypeBuilder<Budget> builder)
    {
        // The check constraint rejects any row in which both ledger_id and account_group_id are
        // null. A row with one or both set is accepted, so callers must supply at least one, or
        // the insert fails.
        builder.ToTable("tbl_fin_budget", t => t.HasCheckConstraint("CK_tbl_fin_budget_dimension", "ledger_id IS NOT NULL OR account_group_id IS NOT NULL"));
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.CompanyId).HasColumnName("company_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.FinancialYearId).HasColumnName("financial_year_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.LedgerId).HasColumnName("ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.AccountGroupId).HasColumnName("account_group_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.CostCentreId).HasColumnName("cost_centre_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.BranchId).HasColumnName("branch_id").HasColumnType("bigint unsigned");

        builder.Property(x => x.Name).HasColumnName("name").HasMaxLength(120).IsRequired();
        // decimal(5,2) allows at most three digits before the point, so values such as 85.50 fit
        // but 1000.00 does not.
        builder.Property(x => x.AlertThresholdPct).HasColumnName("alert_threshold_pct").HasColumnType("decimal(5,2)");
        builder.Property(x => x.BlockOverBudget).HasColumnName("block_over_budget").HasDefaultValue(false);

        builder.Property(x => x.CreatedBy).HasColumnName("created_by").HasColumnType("bigint unsigned");
        builder.Property(x => x.CreatedAt).HasColumnName("created_at");

        // None of these relationships has a navigation property, and all use Restrict. Deleting a
        // company, year, ledger, group, cost centre or branch that a budget still references is
        // refused, and the budget is not removed.
        builder.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<FinancialYear>().WithMany().HasForeignKey(x => x.FinancialYearId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.LedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<AccountGroup>().WithMany().HasForeignKey(x => x.AccountGroupId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<CostCentre>().WithMany().HasForeignKey(x => x.CostCentreId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Branch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
    }
}
