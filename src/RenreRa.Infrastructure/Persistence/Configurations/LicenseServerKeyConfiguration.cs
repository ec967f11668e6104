/*
 * Maps LicenseServerKey onto tbl_fin_license_server_key, one row per server key, keyed by its
 * string id and holding its algorithm, public key, status and fetch time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class LicenseServerKeyConfiguration : IEntityTypeConfiguration<LicenseServerKey>
{
    public void Configure(EntityTypeBuilder<LicenseServerKey> builder)
    {
        builder.ToTable("tbl_fin_license_server_key");

        builder.HasKey(x => x.KeyId);

        // ValueGeneratedNever means the caller must set KeyId before insert, and inserting an id
        // that already exists fails on the primary key.
        builder.Property(x => x.KeyId)
            .HasColumnName("key_id")
            .HasMaxLength(50)
            .ValueGeneratedNever();

        builder.Property(x => x.Algorithm)
            .HasColumnName("algorithm")
            .HasMaxLength(20);

        builder.Property(x => x.PublicKey)
            .HasColumnName("public_key")
            .HasMaxLength(100);

        builder.Property(x => x.Status)
            .HasColumnName("status")
            .HasMaxLength(20);

        // CURRENT_TIMESTAMP(3) gives the default the same millisecond precision as the column.
        builder.Property(x => x.FetchedAt)
            .HasColumnName("fetched_at")
            .HasColumnType("datetime(3)")
            .HasDefaultValueSql("CURRENT_TIMESTAMP(3)");
    }
}
