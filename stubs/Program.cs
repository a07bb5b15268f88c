// Stand-in for the identity platform's token endpoint (client credentials) and for Microsoft Graph
// (users and their mailboxSettings), for running the back end on this machine only; not the real services.
// Its users come from the file named on the command line (default stubs/users.json), at most Graph:PageSize a page.
using System.Security.Cryptography;
using System.Text.Json;

var users = JsonSerializer.Deserialize<List<StubUser>>(File.ReadAllText(args.Length > 0 ? args[0] : "stubs/users.json"), JsonSerializerOptions.Web);
var app = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory }).Build();

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != app.Configuration["AzureAd:ClientId"] || form["client_secret"] != app.Configuration["AzureAd:ClientSecret"])
    {
        return Results.Json(new { error = "invalid_client", error_description = "Unknown client or wrong secret." }, statusCode: 401);
    }
    if (form["grant_type"] != "client_credentials")
    {
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    }
    return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) });
});

app.MapGet("/v1.0/users", (HttpRequest request) =>
{
    int top = int.TryParse(request.Query["$top"], out int n) ? n : 100;
    int skip = int.TryParse(request.Query["$skiptoken"], out int s) ? s : 0;
    int size = Math.Min(top, app.Configuration.GetValue("Graph:PageSize", 100));
    string next = skip + size < users.Count ? $"{request.Scheme}://{request.Host}{request.Path}?$top={top}&$skiptoken={skip + size}" : null;
    return Results.Json(new Dictionary<string, object>
    {
        ["value"] = users.Skip(skip).Take(size).Select(u => new { u.Id, u.DisplayName, u.Mail, u.UserType, u.UserPrincipalName, u.AccountEnabled }),
        ["@odata.nextLink"] = next
    });
});

app.MapGet("/v1.0/users/{id}/mailboxSettings", (string id) =>
    users.FirstOrDefault(u => u.Id == id)?.MailboxSettings is JsonElement settings
        ? Results.Json(settings)
        : Results.Json(new { error = new { code = "MailboxNotEnabledForRESTAPI", message = "The user has no mailbox." } }, statusCode: 404));

app.Run();

record StubUser(string Id, string DisplayName, string Mail, string UserType, string UserPrincipalName, bool AccountEnabled, JsonElement? MailboxSettings);
