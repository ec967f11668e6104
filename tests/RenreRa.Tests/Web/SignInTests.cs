/*
 * Exercises sign-in, authorisation and per-session company, year and working-date context through
 * HTTP clients from the shared AppFactory. Users and a second company are created directly through
 * application services inside a DI scope, and the tests then act through forms and read the
 * rendered pages. The factory and its database are shared across the collection, so usernames get
 * a random suffix and the second company is reused if it already exists.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.DTOs;
using RenreRa.Application.Interfaces;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Web;

[Collection(nameof(AppCollection))]
public sealed class SignInTests(AppFactory factory)
{
    [Fact]
    public async Task Admin_signs_in_and_reaches_the_dashboard()
    {
        var client = await factory.SignInAsync();
        var page = await client.GetStringAsync("/");
        Assert.Contains("Administrator", page);
        Assert.Contains("Sign out", page);
    }

    [Fact]
    public async Task Wrong_password_shows_the_error_and_anonymous_requests_go_to_sign_in()
    {
        // Redirects are off so that the failed login's 200 and the anonymous 302 can be asserted
        // directly instead of being followed.
        var client = factory.CreateClient(new() { AllowAutoRedirect = false });
        var response = await AppFactory.PostFormAsync(client, "/Account/Login", new()
        {
            ["Identifier"] = "admin@finance.example",
            ["Password"] = "not-the-password",
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("The username or password is incorrect.", await response.Content.ReadAsStringAsync());

        // The password is correct here, so the suspended message must come from the account's
        // status alone.
        var inactive = await CreateUserAsync("suspended", "some-pass-1");
        response = await AppFactory.PostFormAsync(client, "/Account/Login", new() { ["Identifier"] = inactive, ["Password"] = "some-pass-1" });
        Assert.Contains("The account is suspended.", await response.Content.ReadAsStringAsync());

        var anonymous = await client.GetAsync("/Ledger/Index");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        // Only the path prefix is checked, so any return-URL query appended to the login redirect
        // still passes.
        Assert.StartsWith("/Account/Login", anonymous.Headers.Location!.PathAndQuery);
    }

    [Fact]
    public async Task A_user_without_the_permission_is_refused_and_a_changed_password_ends_the_old_sign_in()
    {
        var username = await CreateUserAsync("active", "first-pass-1");

        // The viewer role is expected to be refused the company page (403) but allowed the trial
        // balance (200).
        var client = await factory.SignInAsync(username, "first-pass-1");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/Company/Index")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/AccountingReport/TrialBalance")).StatusCode);

        // A second session for the same user, opened before the change, shows that the new
        // password ends other sessions too.
        var other = await factory.SignInAsync(username, "first-pass-1");
        var changed = await AppFactory.PostFormAsync(client, "/Account/ChangePassword", new()
        {
            ["CurrentPassword"] = "first-pass-1",
            ["NewPassword"] = "second-pass-2",
        });
        Assert.Equal("/Account/Login", changed.Headers.Location!.OriginalString);
        // The rotated stamp signs out the other browser too.
        Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync("/")).StatusCode);
        await factory.SignInAsync(username, "second-pass-2");
    }

    [Fact]
    public async Task Switching_company_and_year_and_setting_a_working_date_change_the_next_page()
    {
        var client = await factory.SignInAsync();
        var companyId = await CreateSecondCompanyAsync();

        await AppFactory.PostFormAsync(client, "/Company/Switch", new() { ["companyId"] = companyId.ToString() }, "/");
        var page = await client.GetStringAsync("/");
        Assert.Matches($"<option value=\"{companyId}\" selected=\"selected\">Second Traders</option>", page);

        long yearId;
        await using (var scope = factory.Scope())
        {
            var setup = scope.ServiceProvider.GetRequiredService<ICompanySetupService>();
            // Reuses the company's first financial year if one exists, and otherwise creates
            // 2024-25 (1 Apr 2024 to 31 Mar 2025), so a repeat run finds that year instead of
            // adding another.
            yearId = (await setup.ListFinancialYearsAsync(companyId)).FirstOrDefault()?.Id
                ?? await setup.CreateFinancialYearAsync(companyId, new() { Code = "2024-25", StartDate = new(2024, 4, 1), EndDate = new(2025, 3, 31) });
        }
        await AppFactory.PostFormAsync(client, "/FinancialYear/Switch", new() { ["financialYearId"] = yearId.ToString() }, "/");
        Assert.Matches($"<option value=\"{yearId}\" selected=\"selected\">", await client.GetStringAsync("/"));

        await AppFactory.PostFormAsync(client, "/Context/WorkingDate", new() { ["workingDate"] = "2025-01-15" }, "/");
        page = await client.GetStringAsync("/");
        // The ISO date that was posted must come back as the input's value, and the "Reset to"
        // text must appear once a working date is set.
        Assert.Contains("value=\"2025-01-15\"", page);
        Assert.Contains("Reset to", page);
    }

    private async Task<string> CreateUserAsync(string status, string password)
    {
        // Six hex characters from a new GUID keep usernames apart across tests that share the
        // database.
        var username = "viewer" + Guid.NewGuid().ToString("N")[..6];
        await using var scope = factory.Scope();
        // Single throws unless exactly one role has the slug "viewer".
        var roles = await scope.ServiceProvider.GetRequiredService<IRoleManagementService>().ListAsync();
        await scope.ServiceProvider.GetRequiredService<IUserManagementService>().CreateAsync(new CreateUserRequest
        {
            Username = username, Email = username + "@example.test", FullName = "View Only",
            Password = password, RoleId = roles.Single(r => r.Slug == "viewer").Id, Status = status,
        }, actorId: null);
        return username;
    }

    private async Task<long> CreateSecondCompanyAsync()
    {
        await using var scope = factory.Scope();
        var setup = scope.ServiceProvider.GetRequiredService<ICompanySetupService>();
        // The lookup by name lets a later test reuse a company that an earlier test already
        // created.
        var existing = (await setup.ListCompaniesAsync()).FirstOrDefault(c => c.Name == "Second Traders");
        if (existing is not null) return existing.Id;
        return await setup.CreateCompanyAsync(new RenreRa.Application.DTOs.Masters.CreateCompanyRequest { Name = "Second Traders", StateCode = "27" }, null);
    }
}
