using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using RenreRa.Stubs.LicenseServer;
using Xunit;

namespace RenreRa.Tests.Support;

/// <summary>
/// Starts the program through its own Program.cs against a fresh MariaDB database of its own,
/// and drops that database when the tests are done.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string DatabaseServer = "Server=127.0.0.1;Port=3306;User=renrera;Password=renrera";

    public string DatabaseName { get; } = "renrera_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString => $"{DatabaseServer};Database={DatabaseName}";

    /// <summary>The licence-server stand-in of stubs/LicenseServer, on a loopback port of its own.</summary>
    public string LicenseServerUrl { get; } = $"http://127.0.0.1:{FreePort()}/";

    private WebApplication? _licenseServer;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
        builder.UseSetting("License:ServerUrl", LicenseServerUrl);
    }

    public Task InitializeAsync() => StartLicenseServerAsync();

    public async Task StartLicenseServerAsync()
    {
        _licenseServer = LicenseServerStub.Build(["--urls", LicenseServerUrl]);
        await _licenseServer.StartAsync();
    }

    public async Task StopLicenseServerAsync()
    {
        await _licenseServer!.StopAsync();
        await _licenseServer.DisposeAsync();
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        await StopLicenseServerAsync();
        await DropDatabaseAsync(DatabaseName);
    }

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task DropDatabaseAsync(string name)
    {
        await using var connection = new MySqlConnection(DatabaseServer);
        await connection.OpenAsync();
        await using var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{name}`", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>A scope on the program's own services, for arranging data and reading results.</summary>
    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    /// <summary>A client with cookies that has signed in through the login form.</summary>
    public async Task<HttpClient> SignInAsync(string identifier = "admin@finance.example", string password = "admin123")
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await PostFormAsync(client, "/Account/Login", new()
        {
            ["Identifier"] = identifier,
            ["Password"] = password,
        });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>Reads the antiforgery token from the page at <paramref name="formPage"/> and posts the form as a browser would.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, Dictionary<string, string> fields, string? formPage = null)
    {
        var page = await client.GetStringAsync(formPage ?? url);
        fields["__RequestVerificationToken"] = Token(page);
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    public static string Token(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
}

[CollectionDefinition(nameof(AppCollection))]
public sealed class AppCollection : ICollectionFixture<AppFactory>;
