/*
 * Checks the depreciation arithmetic by calling the static methods directly, with no database: how
 * many months a period covers, the charge each method gives for those months, the floor at the
 * residual value, and the refusal of a declining-balance run that has no rate.
 */
using RenreRa.Application.Exceptions;
using RenreRa.Application.Services;
using RenreRa.Domain.Enums;
using Xunit;

namespace RenreRa.Tests.Application;

public class DepreciationCalculatorTests
{
    [Theory]
    [InlineData("2024-04-01", "2024-04-30", 1)]
    [InlineData("2024-04-01", "2024-06-30", 3)]
    [InlineData("2024-04-01", "2025-03-31", 12)]
    public void Counts_the_months_of_a_period(string start, string end, int months) =>
        Assert.Equal(months, DepreciationCalculator.PeriodMonths(DateOnly.Parse(start), DateOnly.Parse(end)));

    // Asset capitalised at 120000, residual 0, life 10 years; the declining balance rate is 10%.
    [Theory]
    [InlineData(DepreciationMethod.StraightLine, 120000, 12, 12000)]
    [InlineData(DepreciationMethod.StraightLine, 108000, 3, 3000)]
    [InlineData(DepreciationMethod.DecliningBalance, 120000, 12, 12000)]
    [InlineData(DepreciationMethod.DecliningBalance, 108000, 12, 10800)]
    [InlineData(DepreciationMethod.DecliningBalance, 108000, 1, 900)]
    public void Charges_each_method_for_the_months_of_the_period(DepreciationMethod method, decimal opening, int months, decimal charge)
    {
        // Straight line divides cost less residual by the life: 120000 / 10 = 12000 a year, or
        // 1000 a month, so 3 months give 3000 whatever the opening value. Declining balance
        // applies the rate to the opening value: 108000 x 10% = 10800 a year, or 900 for one
        // month.
        var result = DepreciationCalculator.Compute(opening, 120000m, 0m, 10m, method, 10m, months);

        Assert.Equal(charge, result.Charge);
        Assert.Equal(opening - charge, result.ClosingValue);
    }

    [Theory]
    [InlineData(DepreciationMethod.StraightLine, 25000, 5000)]
    [InlineData(DepreciationMethod.DecliningBalance, 20000, 0)]
    public void Never_goes_below_the_residual_value(DepreciationMethod method, decimal opening, decimal charge)
    {
        // With a residual of 20000, a straight-line year would charge (120000 - 20000) / 10 =
        // 10000. From an opening of 25000 only 5000 is left above the residual, and a declining
        // balance already at 20000 charges nothing.
        var result = DepreciationCalculator.Compute(opening, 120000m, 20000m, 10m, method, 10m, 12);

        Assert.Equal((charge, 20000m), (result.Charge, result.ClosingValue));
    }

    [Fact]
    public void Declining_balance_without_a_rate_is_refused() =>
        Assert.Throws<AccountingException>(() => DepreciationCalculator.Compute(1000m, 1000m, 0m, 5m, DepreciationMethod.DecliningBalance, null, 12));
}
