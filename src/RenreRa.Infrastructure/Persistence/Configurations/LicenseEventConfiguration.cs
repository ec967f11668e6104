/*
 * Maps LicenseEvent onto tbl_fin_license_event, a per-license log of typed events, each with JSON
 * detail and a creation time set by the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class LicenseEventConfiguration : IEntityTypeConfiguration<LicenseEvent>
{
    public void Configure(EntityTypeBuilder<LicenseEvent> builder)
    {
        builder.ToTable("tbl_fin_license_event");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id)
            .HasColumnType("bigint unsigned");

        builder.Property(x => x.LicenseId)
            .HasColumnName("license_id")
            .HasColumnType("bigint unsigned");

        // The event type is stored through HasLowercaseStringConversion in at most 20 characters,
        // so every enum name must fit that width.
        builder.Property(x => x.EventType)
            .HasColumnName("event_type")
            .HasLowercaseStringConversion()
            .HasMaxLength(20);

        builder.Property(x => x.Detail)
            .HasColumnName("detail")
            .HasColumnType("json");

        builder.Property(x => x.CreatedAt)
            .HasColumnName("created_at")
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // Cascade deletes all of a license's events when its license row is deleted.
        builder.HasOne<License>()
            .WithMany()
            .HasForeignKey(x => x.LicenseId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
