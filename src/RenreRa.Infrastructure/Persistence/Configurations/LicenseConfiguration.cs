/*
 * Maps the License entity onto the MySQL table tbl_fin_license, setting column names, widths,
 * defaults, a restricted link to Installation and a unique index on the key hash. EF Core runs
 * Configure once while building the model. The columns fall into groups: the key itself, its
 * installation binding, the signed envelope and operational state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class LicenseConfiguration : IEntityTypeConfiguration<License>
{
    public void Configure(EntityTypeBuilder<License> builder)
    {
        builder.ToTable("tbl_fin_license");

        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id)
            .HasColumnType("bigint unsigned");

        // Identity
        builder.Property(x => x.LicenseKey)
            .HasColumnName("license_key")
            .HasColumnType("text")
            .IsRequired();

        // The hash is stored in exactly 64 characters and is the column made unique below, while
        // the full key sits in an unindexed text column.
        builder.Property(x => x.LicenseKeyHash)
            .HasColumnName("license_key_hash")
            .HasMaxLength(64)
            .IsFixedLength()
            .IsRequired();

        builder.Property(x => x.Product)
            .HasColumnName("product")
            .HasMaxLength(100)
            .HasDefaultValue("WelterenPro Finance");

        // Edition is stored as text of at most 20 characters through HasLowercaseStringConversion.
        // Because the column has a database default, EF Core leaves it out of an insert when the
        // property still holds its CLR default, and the row then gets Trial.
        builder.Property(x => x.Edition)
            .HasColumnName("edition")
            .HasLowercaseStringConversion()
            .HasMaxLength(20)
            .HasDefaultValue(Domain.Enums.LicenseEdition.Trial);

        builder.Property(x => x.RawEdition)
            .HasColumnName("raw_edition")
            .HasMaxLength(100);

        builder.Property(x => x.CustomerCode)
            .HasColumnName("customer_code")
            .HasMaxLength(50);

        builder.Property(x => x.StartDate)
            .HasColumnName("start_date");

        builder.Property(x => x.ExpiryDate)
            .HasColumnName("expiry_date");

        // Example: if GracePeriodDays is an int left at 0, EF Core treats it as unset, so the
        // insert skips the column and the row reads back 7.
        builder.Property(x => x.GracePeriodDays)
            .HasColumnName("grace_period_days")
            .HasColumnType("int unsigned")
            .HasDefaultValue(7);

        // Binding
        builder.Property(x => x.InstallationId)
            .HasColumnName("installation_id")
            .HasColumnType("char(36)");

        // With Restrict, an Installation that any license still references cannot be deleted; no
        // navigation properties are declared on either side.
        builder
            .HasOne<Installation>()
            .WithMany()
            .HasForeignKey(x => x.InstallationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.Property(x => x.ServerLicenseId)
            .HasColumnName("server_license_id")
            .HasMaxLength(60);

        builder.Property(x => x.ActivationId)
            .HasColumnName("activation_id")
            .HasColumnType("bigint unsigned");

        // Signed envelope
        builder.Property(x => x.KeyId)
            .HasColumnName("key_id")
            .HasMaxLength(50);

        builder.Property(x => x.SignedPayload)
            .HasColumnName("signed_payload")
            .HasColumnType("json");

        builder.Property(x => x.Signature)
            .HasColumnName("signature")
            .HasColumnType("text");

        // Operational state
        builder.Property(x => x.Status)
            .HasColumnName("status")
            .HasLowercaseStringConversion()
            .HasMaxLength(15)
            .HasDefaultValue(Domain.Enums.LicenseStatus.Pending);

        builder.Property(x => x.SuspendedReason)
            .HasColumnName("suspended_reason")
            .HasMaxLength(255);

        builder.Property(x => x.RevokedReason)
            .HasColumnName("revoked_reason")
            .HasMaxLength(255);

        // Activation and validation times keep milliseconds via datetime(3), while
        // LastServerContactAt uses the provider's default datetime mapping.
        builder.Property(x => x.ActivatedAt)
            .HasColumnName("activated_at")
            .HasColumnType("datetime(3)");

        builder.Property(x => x.LastValidatedAt)
            .HasColumnName("last_validated_at")
            .HasColumnType("datetime(3)");

        builder.Property(x => x.LastServerContactAt)
            .HasColumnName("last_server_contact_at");

        builder.Property(x => x.LastServerError)
            .HasColumnName("last_server_error")
            .HasMaxLength(500);

        builder.Property(x => x.CreatedAt)
            .HasColumnName("created_at")
            .HasDefaultValueSql("CURRENT_TIMESTAMP");

        // A second row with the same key hash fails with a duplicate-key error on SaveChanges.
        builder.HasIndex(x => x.LicenseKeyHash)
            .IsUnique();
    }
}
