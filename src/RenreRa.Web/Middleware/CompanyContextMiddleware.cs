/*
 * For authenticated requests, picks the active company and financial year from session and checks
 * each against what the setup service currently lists. It then stores the result in CompanyContext
 * before calling the next middleware. The company is resolved first because the financial years
 * are listed for that company.
 */
using Microsoft.AspNetCore.Http;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Services;

namespace RenreRa.Web.Middleware;

public sealed class CompanyContextMiddleware
{
    private readonly RequestDelegate _next;

    private const string CompanySessionKey = "CompanyId";
    private const string FinancialYearSessionKey = "FinancialYearId";

    public CompanyContextMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        ICompanySetupService companySetup,
        CompanyContext companyContext)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var companies = await companySetup.ListCompaniesAsync(context.RequestAborted);

            var companyId = ReadLong(context.Session, CompanySessionKey);
            // A stored id that is no longer listed is replaced by the first company; for example,
            // session "7" with companies 3 and 5 gives 3, which is written back. With no companies
            // the id is null and the old session value is left in place.
            if (companyId is null || !companies.Any(c => c.Id == companyId))
            {
                companyId = companies.Count > 0 ? companies[0].Id : null;
            }
            if (companyId is not null)
            {
                context.Session.SetString(CompanySessionKey, companyId.Value.ToString());
            }

            var financialYears = companyId is not null
                ? await companySetup.ListFinancialYearsAsync(companyId.Value, context.RequestAborted)
                : Array.Empty<Application.DTOs.Masters.FinancialYearDto>();

            var financialYearId = ReadLong(context.Session, FinancialYearSessionKey);
            if (financialYearId is null || !financialYears.Any(f => f.Id == financialYearId))
            {
                financialYearId = financialYears.Count > 0 ? financialYears[0].Id : null;
            }
            if (financialYearId is not null)
            {
                context.Session.SetString(FinancialYearSessionKey, financialYearId.Value.ToString());
            }

            companyContext.Populate(companies, companyId, financialYears, financialYearId);
        }

        await _next(context);
    }

    private static long? ReadLong(ISession session, string key)
    {
        // Both a missing key and a non-numeric value yield null.
        return long.TryParse(session.GetString(key), out var value) ? value : null;
    }
}
