/*
 * Drives the licence pages through a signed-in client: activation is tried while the factory's
 * licence server runs and again after it is stopped, and each migration URL is checked for the
 * locked-feature answer. All tests in AppCollection share one AppFactory, so this test must leave
 * the server running.
 */
using System.Net;
using RenreRa.Stubs.LicenseServer;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Web;

[Collection(nameof(AppCollection))]
public sealed class LicenseTests(AppFactory factory)
{
    [Fact]
    public async Task Activation_is_refused_by_the_stand_in_and_unreachable_without_it_and_no_licence_is_stored()
    {
        var client = await factory.SignInAsync();

        await AppFactory.PostFormAsync(client, "/License/Activate", new() { ["LicenseKey"] = "ANY-KEY" }, "/License/Index");
        var page = WebUtility.HtmlDecode(await client.GetStringAsync("/License/Index"));
        Assert.Contains(LicenseServerStub.RefusalMessage, page);
        Assert.Contains("No licence", page);

        // Stopping the server changes state shared by the whole collection, so the finally block
        // restarts it for later tests even when an assertion here fails.
        await factory.StopLicenseServerAsync();
        try
        {
            await AppFactory.PostFormAsync(client, "/License/Activate", new() { ["LicenseKey"] = "ANY-KEY" }, "/License/Index");
            page = WebUtility.HtmlDecode(await client.GetStringAsync("/License/Index"));
            Assert.Contains("Could not reach", page);
            Assert.Contains("No licence", page);
        }
        finally
        {
            await factory.StartLicenseServerAsync();
        }
    }

    [Theory]
    [InlineData("/Migration/Index")]
    [InlineData("/Migration/New")]
    [InlineData("/Migration/Certification")]
    [InlineData("/Migration/View/1")]
    [InlineData("/Migration/Reconciliation/1")]
    [InlineData("/Migration/Template?entityType=Ledger")]
    public async Task Migration_pages_answer_feature_locked(string url)
    {
        var client = await factory.SignInAsync();
        var response = await client.GetAsync(url);
        // Each URL, including those with an id or a query string, must answer 403 with the locked
        // message rather than a redirect or a 404.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("This feature is locked", await response.Content.ReadAsStringAsync());
    }
}
