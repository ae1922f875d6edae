// Stand-in for the NAV Online Számla service (V1 schema 1.1, V2 schema 2.0), for this machine's tests.
// Start: dotnet NavService.dll --urls https://127.0.0.1:443 --cert <server.crt.pem> --key <server.key.pem> [--user <user.json>]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using NavService;

// Configured with a single technical user read from JSON, where the real NAV service serves the
// users of every registered taxpayer; V1 and V2 operations both go to Nav.Handle.
var builder = WebApplication.CreateBuilder(args);
string? cert = builder.Configuration["cert"], key = builder.Configuration["key"];
if (cert == null || key == null)
{
    Console.Error.WriteLine("usage: dotnet NavService.dll --urls https://127.0.0.1:443 --cert <crt.pem> --key <key.pem> [--user <user.json>]");
    return 2;
}
if (!SHA3_512.IsSupported)
{
    Console.Error.WriteLine("SHA3-512 is not supported by this system's OpenSSL");
    return 3;
}
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = X509Certificate2.CreateFromPemFile(cert, key)));

string userFile = builder.Configuration["user"] ?? Path.Combine(AppContext.BaseDirectory, "user.json");
var user = JsonSerializer.Deserialize<TechUser>(File.ReadAllText(userFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var nav = new Nav(user);

var app = builder.Build();
foreach (var op in new[] { "tokenExchange", "manageInvoice", "queryTaxpayer", "queryInvoiceStatus" })
    app.MapPost("/invoiceService/" + op, (HttpRequest r) => nav.Handle(Nav.V1, op, r));
foreach (var op in new[] { "tokenExchange", "manageInvoice", "queryTaxpayer", "queryTransactionStatus" })
    app.MapPost("/invoiceService/v2/" + op, (HttpRequest r) => nav.Handle(Nav.V2, op, r));
app.Run();
return 0;
