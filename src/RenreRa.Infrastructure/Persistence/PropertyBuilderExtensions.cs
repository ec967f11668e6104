using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace RenreRa.Infrastructure.Persistence;

public static class PropertyBuilderExtensions
{
    /// <summary>Stores the enum as its lowercase member name and parses it back ignoring case.</summary>
    public static PropertyBuilder<TEnum> HasLowercaseStringConversion<TEnum>(this PropertyBuilder<TEnum> builder) where TEnum : struct, Enum
        => builder.HasConversion(new LowercaseEnumConverter<TEnum>());
}

public class LowercaseEnumConverter<TEnum>() : ValueConverter<TEnum, string>(
    v => v.ToString().ToLowerInvariant(), v => Enum.Parse<TEnum>(v, true)) where TEnum : struct, Enum;
