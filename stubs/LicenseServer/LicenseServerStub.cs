// Stand-in for the hosted licence server that LicenseServerClient calls. The real server is outside
// this product and can't be had here, so this one listens on loopback and refuses every licence:
// activate and validate answer success false with a message, and it publishes no public keys.
namespace RenreRa.Stubs.LicenseServer;

public static class LicenseServerStub
{
    public const string RefusalMessage = "This licence server stand-in issues no licences.";

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var refusal = new { success = false, data = (object?)null, message = RefusalMessage, errors = Array.Empty<string>() };
        app.MapGet("/license/public-keys", () => Results.Json(new { success = true, data = Array.Empty<object>(), message = (string?)null, errors = Array.Empty<string>() }));
        app.MapPost("/license/activate", () => Results.Json(refusal, statusCode: StatusCodes.Status403Forbidden));
        app.MapPost("/license/validate", () => Results.Json(refusal, statusCode: StatusCodes.Status403Forbidden));
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
