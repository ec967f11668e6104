using RenreRa.Application.DTOs.Masters;

namespace RenreRa.Web.Services;

/// <summary>
/// The active company and financial year for the current web request, together with the lists
/// they were chosen from.
/// </summary>
public sealed class CompanyContext
{
    /// <summary>
    /// Companies and FinancialYears start empty, so views can enumerate them before Populate runs.
    /// </summary>
    public IReadOnlyList<CompanyDto> Companies { get; private set; } = [];
    public IReadOnlyList<FinancialYearDto> FinancialYears { get; private set; } = [];

    public long? CompanyId { get; private set; }
    public string? CompanyName { get; private set; }
    public long? FinancialYearId { get; private set; }
    public string? FinancialYearCode { get; private set; }

    public void Populate(IReadOnlyList<CompanyDto> companies, long? companyId,
        IReadOnlyList<FinancialYearDto> financialYears, long? financialYearId)
    {
        Companies = companies;
        CompanyId = companyId;
        // The name is looked up in the list passed in; a null id or one absent from the list
        // leaves CompanyName null.
        CompanyName = companies.FirstOrDefault(c => c.Id == companyId)?.Name;

        FinancialYears = financialYears;
        FinancialYearId = financialYearId;
        // Same rule as the company name: an id missing from financialYears gives a null code.
        FinancialYearCode = financialYears.FirstOrDefault(f => f.Id == financialYearId)?.Code;
    }
}
