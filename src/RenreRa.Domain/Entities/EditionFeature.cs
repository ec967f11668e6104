using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>Whether a feature (e.g. "analytics") is enabled in an edition.</summary>
public class EditionFeature
{
    public long Id { get; set; }
    public LicenseEdition Edition { get; set; }
    public string FeatureKey { get; set; } = string.Empty;
    public bool Enabled { get; set; }
}
