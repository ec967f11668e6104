/*
 * Maps MigrationCertification onto tbl_fin_migration_certification for Entity Framework Core, with
 * snake_case column names, MySQL column types such as bigint unsigned and json, and length limits.
 * Beyond column types, the database enforces a unique SourceSystem and a link from TestedBy to
 * User that is cleared when that user is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class MigrationCertificationConfiguration : IEntityTypeConfiguration<MigrationCertification>
{
    public void Configure(EntityTypeBuilder<MigrationCertification> builder)
    {
        builder.ToTable("tbl_fin_migration_certification");

        builder.HasKey(x => x.Id);
        // The key keeps its default column name and only its type is changed, so it is stored as
        // an unsigned 64-bit integer.
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.SourceSystem)
            .HasColumnName("source_system")
            .HasLowercaseStringConversion()
            .HasMaxLength(10);

        builder.Property(x => x.SupportLevel)
            .HasColumnName("support_level")
            .HasLowercaseStringConversion()
            .HasMaxLength(20);

        builder.Property(x => x.CertificationStatus)
            .HasColumnName("certification_status")
            .HasLowercaseStringConversion()
            .HasMaxLength(20);

        builder.Property(x => x.TestDatasetDescription)
            .HasColumnName("test_dataset_description")
            .HasColumnType("text");

        builder.Property(x => x.ReconciliationResult)
            .HasColumnName("reconciliation_result")
            .HasColumnType("json");

        builder.Property(x => x.MigrationDurationMs)
            .HasColumnName("migration_duration_ms")
            .HasColumnType("int unsigned");

        // EF Core leaves this column out of an INSERT when the property holds its CLR default of
        // 0, and the database default then fills in 0, so both paths store 0.
        builder.Property(x => x.ErrorsCount)
            .HasColumnName("errors_count")
            .HasColumnType("int unsigned")
            .HasDefaultValue(0);

        builder.Property(x => x.WarningsCount)
            .HasColumnName("warnings_count")
            .HasColumnType("int unsigned")
            .HasDefaultValue(0);

        builder.Property(x => x.KnownLimitations)
            .HasColumnName("known_limitations")
            .HasColumnType("json");

        builder.Property(x => x.DataLossAssessment)
            .HasColumnName("data_loss_assessment")
            .HasColumnType("text");

        builder.Property(x => x.TestedAt)
            .HasColumnName("tested_at");

        builder.Property(x => x.TestedBy)
            .HasColumnName("tested_by")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.CreatedAt)
            .HasColumnName("created_at")
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Deleting the referenced User sets TestedBy to null instead of removing the
        // certification.
        builder.HasOne<User>()
            .WithMany()
            .HasForeignKey(x => x.TestedBy)
            .OnDelete(DeleteBehavior.SetNull);

        // Unique, so there is at most one certification per SourceSystem value, and inserting a
        // second row with the same value fails in the database.
        builder.HasIndex(x => x.SourceSystem).IsUnique();
    }
}
