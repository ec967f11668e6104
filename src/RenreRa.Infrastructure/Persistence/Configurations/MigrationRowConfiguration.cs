/*
 * Maps MigrationRow onto tbl_fin_migration_row, storing each row's JSON data, its match and
 * validation statuses and the entity and voucher IDs it was committed to. Each row belongs to a
 * MigrationBatch and is indexed by batch and row number.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class MigrationRowConfiguration : IEntityTypeConfiguration<MigrationRow>
{
    public void Configure(EntityTypeBuilder<MigrationRow> builder)
    {
        builder.ToTable("tbl_fin_migration_row");

        builder.HasKey(x => x.Id);
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        builder.Property(x => x.BatchId)
            .HasColumnName("batch_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.RowNo)
            .HasColumnName("row_no")
            .HasColumnType("int unsigned");

        // IsRequired makes raw_data NOT NULL, so a row cannot be saved without its JSON data.
        builder.Property(x => x.RawData)
            .HasColumnName("raw_data")
            .HasColumnType("json")
            .IsRequired();

        // EF Core leaves this column out of an INSERT when the property holds its CLR default, and
        // the database then writes the converted Pending value, capped at 15 characters.
        builder.Property(x => x.MatchStatus)
            .HasColumnName("match_status")
            .HasLowercaseStringConversion()
            .HasMaxLength(15)
            .HasDefaultValue(MigrationRowMatchStatus.Pending);

        builder.Property(x => x.MatchedEntityId)
            .HasColumnName("matched_entity_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.ValidationStatus)
            .HasColumnName("validation_status")
            .HasLowercaseStringConversion()
            .HasMaxLength(10)
            .HasDefaultValue(MigrationRowValidationStatus.Pending);

        builder.Property(x => x.Errors)
            .HasColumnName("errors")
            .HasColumnType("json");

        builder.Property(x => x.Warnings)
            .HasColumnName("warnings")
            .HasColumnType("json");

        builder.Property(x => x.CommittedEntityId)
            .HasColumnName("committed_entity_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.CommittedVoucherId)
            .HasColumnName("committed_voucher_id")
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.CreatedAt)
            .HasColumnName("created_at")
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Cascade delete, so removing a MigrationBatch removes all of its rows.
        builder.HasOne<MigrationBatch>()
            .WithMany()
            .HasForeignKey(x => x.BatchId)
            .OnDelete(DeleteBehavior.Cascade);

        // Non-unique, so lookups by BatchId alone or by BatchId and RowNo can use it, but two rows
        // in one batch may share a row number.
        builder.HasIndex(x => new { x.BatchId, x.RowNo });
    }
}
