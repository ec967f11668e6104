using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace RenreRa.Tests.Support;

/// <summary>
/// Starts the program through its own Program.cs against a fresh MariaDB database of its own,
/// and drops that database when the tests are done.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string Server = "Server=127.0.0.1;Port=3306;User=renrera;Password=renrera";

    public string DatabaseName { get; } = "renrera_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString => $"{Server};Database={DatabaseName}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        await DropDatabaseAsync(DatabaseName);
    }

    public static async Task DropDatabaseAsync(string name)
    {
        await using var connection = new MySqlConnection(Server);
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
