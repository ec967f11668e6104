using RenreRa.Application.Exceptions;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Services;

public sealed record DepreciationCharge(decimal Charge, decimal ClosingValue);

public static class DepreciationCalculator
{
    /// <summary>Calendar months from start to end, both counted: a quarter gives 3, a financial year 12.</summary>
    public static int PeriodMonths(DateOnly start, DateOnly end) => (end.Year - start.Year) * 12 + end.Month - start.Month + 1;

    /// <summary>
    /// Straight line charges (capitalised - residual) / life a year; declining balance charges rate %
    /// of the opening value a year (120000 at 10% gives 12000, then 10800). The yearly charge is
    /// scaled by months / 12, rounded to paise and capped so the closing value never goes below
    /// residual; a zero charge means nothing is left to depreciate.
    /// </summary>
    public static DepreciationCharge Compute(decimal openingValue, decimal capitalizedValue, decimal residualValue, decimal usefulLifeYears,
        DepreciationMethod method, decimal? rate, int months)
    {
        var yearly = method switch
        {
            DepreciationMethod.StraightLine => (capitalizedValue - residualValue) / usefulLifeYears,
            DepreciationMethod.DecliningBalance => openingValue * (rate ?? throw new AccountingException("INVALID_ASSET",
                "The declining balance method needs a depreciation rate.")) / 100m,
            _ => throw new ArgumentOutOfRangeException(nameof(method)),
        };
        var charge = Math.Round(yearly * months / 12m, 2, MidpointRounding.AwayFromZero);
        charge = Math.Max(0m, Math.Min(charge, openingValue - residualValue));
        return new DepreciationCharge(charge, openingValue - charge);
    }
}
