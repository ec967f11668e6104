/*
 * Maps MigrationBatch onto tbl_fin_migration_batch, with one row per import for a company and
 * financial year. Each row holds the entity type, source, file hash, JSON column mapping, raw
 * data, status and outcome counters. Foreign keys tie a batch to Company, FinancialYear and its
 * creating User, and a unique index rejects a repeat of the same file for one company and entity
 * type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class MigrationBatchConfiguration : IEntityTypeConfiguration<MigrationBatch>
{
    public void Configure(EntityTypeBuilder<MigrationBatch> builder)
    {
        builder.ToTable("tbl_fin_migration_batch");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id)
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.CompanyId)
            .HasColumnName("company_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.FinancialYearId)
            .HasColumnName("financial_year_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.EntityType)
            .HasColumnName("entity_type")
            .HasLowercaseStringConversion()
            .HasMaxLength(30);

        builder.Property(x => x.SourceSystem)
            .HasColumnName("source_system")
            .HasMaxLength(30)
            .HasDefaultValue("csv");

        // Example: importing the same file again for company 5 with the same entity type hits the
        // unique (company, entity type, hash) index and fails; the same file under a different
        // company or entity type is accepted.
        builder.Property(x => x.FileHash)
            .HasColumnName("file_hash")
            .HasMaxLength(64)
            .IsFixedLength();

        builder.Property(x => x.Mapping)
            .HasColumnName("mapping")
            .HasColumnType("json");

        // longtext holds raw data far beyond the 64 KB limit of a MySQL text column.
        builder.Property(x => x.RawData)
            .HasColumnName("raw_data")
            .HasColumnType("longtext");

        builder.Property(x => x.Status)
            .HasColumnName("status")
            .HasLowercaseStringConversion()
            .HasMaxLength(15)
            .HasDefaultValue(MigrationBatchStatus.Pending);

        // The four counters are unsigned ints that default to 0 at the database, so a new batch
        // starts at zero on every count.
        builder.Property(x => x.TotalRecords)
            .HasColumnName("total_records")
            .HasColumnType("int unsigned")
            .HasDefaultValue(0);

        builder.Property(x => x.SuccessfulRecords)
            .HasColumnName("successful_records")
            .HasColumnType("int unsigned")
            .HasDefaultValue(0);

        builder.Property(x => x.FailedRecords)
            .HasColumnName("failed_records")
            .HasColumnType("int unsigned")
            .HasDefaultValue(0);

        builder.Property(x => x.WarningRecords)
            .HasColumnName("warning_records")
            .HasColumnType("int unsigned")
            .HasDefaultValue(0);

        builder.Property(x => x.StartedAt)
            .HasColumnName("started_at")
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        builder.Property(x => x.CompletedAt)
            .HasColumnName("completed_at");

        builder.Property(x => x.RolledBackAt)
            .HasColumnName("rolled_back_at");

        builder.Property(x => x.CreatedBy)
            .HasColumnName("created_by")
            .HasColumnType("bigint unsigned");

        // Relationships
        builder
            .HasOne<Company>()
            .WithMany()
            .HasForeignKey(x => x.CompanyId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict blocks deleting a Company or FinancialYear while any batch still references it.
        builder
            .HasOne<FinancialYear>()
            .WithMany()
            .HasForeignKey(x => x.FinancialYearId)
            .OnDelete(DeleteBehavior.Restrict);

        // SetNull keeps a batch when its creating user is deleted and clears created_by, which
        // only works if CreatedBy is nullable.
        builder
            .HasOne<User>()
            .WithMany()
            .HasForeignKey(x => x.CreatedBy)
            .OnDelete(DeleteBehavior.SetNull);

        // Indexes
        builder.HasIndex(x => new { x.CompanyId, x.EntityType, x.FileHash })
            .IsUnique();
    }
}
