// Stand-in for the NAV Online Számla service (V1 schema 1.1, V2 schema 2.0), for this machine's tests.
// Checks the technical user, keeps exchange tokens and transactions in memory, answers per the schemas.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace NavService;

public sealed record TechUser(string Login, string Password, string SigningKey, string ExchangeKey, string TaxNumber);

public sealed record Ver(string Name, XNamespace Api, XNamespace Data, string RequestVersion);

sealed class NavError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class Nav(TechUser user)
{
    public static readonly Ver V1 = new("V1", "http://schemas.nav.gov.hu/OSA/1.0/api", "http://schemas.nav.gov.hu/OSA/1.0/data", "1.1");
    public static readonly Ver V2 = new("V2", "http://schemas.nav.gov.hu/OSA/2.0/api", "http://schemas.nav.gov.hu/OSA/2.0/data", "2.0");
    const string Alnum = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    record Op(int Index, string Name, string Data);
    // Kind is null for DONE, else "technical" or "business" (ABORTED).
    record Outcome(int Index, string Data, string? Kind, string? Code, string? Message);
    record Tx(Ver V, string RequestVersion, List<Outcome> Results);

    readonly ConcurrentDictionary<string, DateTime> tokens = new();
    readonly ConcurrentDictionary<string, Tx> txs = new();

    public async Task<IResult> Handle(Ver v, string op, HttpRequest http)
    {
        XElement? req = null;
        string name = char.ToUpperInvariant(op[0]) + op[1..];
        try
        {
            try { req = (await XDocument.LoadAsync(http.Body, LoadOptions.None, http.HttpContext.RequestAborted)).Root!; }
            catch (XmlException e) { throw Bad("Malformed XML: " + e.Message); }
            if (req.Name != v.Api + (name + "Request"))
                throw Bad($"Expected {name}Request in namespace {v.Api.NamespaceName}, got {req.Name}");
            CheckUser(v, op, req);
            object?[] body = op switch
            {
                "tokenExchange" => TokenExchange(v),
                "manageInvoice" => ManageInvoice(v, req),
                "queryTaxpayer" => QueryTaxpayer(v, req),
                _ => QueryStatus(v, req),
            };
            Console.WriteLine($"{v.Name} {op}: OK");
            return Answer(200, Response(v, name + "Response", req, "OK", null, null, body));
        }
        catch (Exception ex)
        {
            var e = ex as NavError ?? new NavError(500, "OPERATION_FAILED", ex.Message);
            Console.WriteLine($"{v.Name} {op}: {e.Code} {e.Message}");
            return Answer(e.Status, Response(v, "GeneralErrorResponse", req, "ERROR", e.Code, e.Message));
        }
    }

    static NavError Bad(string message) => new(400, "INVALID_REQUEST", message);

    static IResult Answer(int status, XDocument doc) =>
        Results.Text(doc.Declaration + "\n" + doc.Root, "application/xml", Encoding.UTF8, status);

    static string Ts(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    static string Hex(byte[] b) => Convert.ToHexString(b);

    static string Sha3(string s) => Hex(SHA3_512.HashData(Encoding.UTF8.GetBytes(s)));

    static uint Crc32(byte[] bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (0u - (c & 1)));
        }
        return ~c;
    }

    static string RequestVersion(Ver v, XElement? req)
    {
        string? rv = req?.Element(v.Api + "header")?.Element(v.Api + "requestVersion")?.Value.Trim();
        return v == V1 && rv == "1.0" ? "1.0" : v.RequestVersion;
    }

    XDocument Response(Ver v, string name, XElement? req, string funcCode, string? code, string? message, params object?[] content)
    {
        XNamespace a = v.Api;
        string? rid = req?.Element(a + "header")?.Element(a + "requestId")?.Value.Trim();
        if (rid == null || !Regex.IsMatch(rid, "^[+a-zA-Z0-9_]{1,30}$")) rid = RandomNumberGenerator.GetString(Alnum, 16);
        var root = new XElement(a + name,
            new XAttribute(XNamespace.Xmlns + "data", v.Data.NamespaceName),
            new XElement(a + "header",
                new XElement(a + "requestId", rid),
                new XElement(a + "timestamp", Ts(DateTime.UtcNow)),
                new XElement(a + "requestVersion", RequestVersion(v, req)),
                new XElement(a + "headerVersion", "1.0")),
            new XElement(a + "result",
                new XElement(a + "funcCode", funcCode),
                code == null ? null : new XElement(a + "errorCode", code),
                message == null ? null : new XElement(a + "message", message.Length > 1000 ? message[..1000] : message)),
            v == V2 ? Software() : null,
            content);
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
    }

    // V2 answers must carry software: this stand-in's own.
    static XElement Software()
    {
        XNamespace a = V2.Api;
        return new XElement(a + "software",
            new XElement(a + "softwareId", "NAVSTANDIN00000001"),
            new XElement(a + "softwareName", "NAV stand-in"),
            new XElement(a + "softwareOperation", "ONLINE_SERVICE"),
            new XElement(a + "softwareMainVersion", "1.0"),
            new XElement(a + "softwareDevName", "Test machine"),
            new XElement(a + "softwareDevContact", "test@localhost"));
    }

    void CheckUser(Ver v, string op, XElement req)
    {
        XNamespace a = v.Api;
        XElement? h = req.Element(a + "header"), u = req.Element(a + "user");
        string? rid = h?.Element(a + "requestId")?.Value.Trim(), ts = h?.Element(a + "timestamp")?.Value.Trim();
        if (rid == null || ts == null || u == null) throw Bad("header/requestId, header/timestamp or user missing");
        // The timestamp is only parsed, not compared with the current time, unlike the NAV
        // service, which rejects requests whose timestamp is too far from its own clock.
        if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
            throw Bad("Invalid timestamp: " + ts);
        string passwordHash = Hex(SHA512.HashData(Encoding.UTF8.GetBytes(user.Password)));
        if (u.Element(a + "login")?.Value.Trim() != user.Login
            || !string.Equals(u.Element(a + "passwordHash")?.Value.Trim(), passwordHash, StringComparison.OrdinalIgnoreCase))
            throw new NavError(401, "INVALID_USER", "Invalid login or password");
        if (u.Element(a + "taxNumber")?.Value.Trim() != user.TaxNumber)
            throw new NavError(401, "INVALID_USER", "The tax number does not belong to the user");

        var s = new StringBuilder(rid + time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + user.SigningKey);
        if (op == "manageInvoice")
            foreach (var o in Ops(v, req))
                s.Append(v == V1 ? Crc32(Encoding.UTF8.GetBytes(o.Data)).ToString(CultureInfo.InvariantCulture) : Sha3(o.Name + o.Data));
        string expected = v == V1 ? Hex(SHA512.HashData(Encoding.UTF8.GetBytes(s.ToString()))) : Sha3(s.ToString());
        if (!string.Equals(u.Element(a + "requestSignature")?.Value.Trim(), expected, StringComparison.OrdinalIgnoreCase))
            throw new NavError(401, "INVALID_REQUEST_SIGNATURE", "Invalid request signature");
    }

    static List<Op> Ops(Ver v, XElement req)
    {
        XNamespace a = v.Api;
        var ops = req.Element(a + "invoiceOperations")?.Elements(a + "invoiceOperation").Select(o => new Op(
                int.TryParse(o.Element(a + "index")?.Value, out int i) ? i : 0,
                o.Element(a + (v == V1 ? "operation" : "invoiceOperation"))?.Value.Trim() ?? "",
                o.Element(a + (v == V1 ? "invoice" : "invoiceData"))?.Value.Trim() ?? ""))
            .OrderBy(o => o.Index).ToList();
        if (ops == null || ops.Count == 0) throw Bad("invoiceOperations/invoiceOperation missing");
        if (ops.Any(o => o.Index < 1 || o.Index > 100) || ops.Select(o => o.Index).Distinct().Count() != ops.Count)
            throw Bad("Invalid or repeated index");
        return ops;
    }

    object?[] TokenExchange(Ver v)
    {
        string token = Guid.NewGuid().ToString() + RandomNumberGenerator.GetString(Alnum, 12);
        DateTime from = DateTime.UtcNow, to = from.AddMinutes(5);
        tokens[token] = to;
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(user.ExchangeKey);
        byte[] encoded = aes.EncryptEcb(Encoding.UTF8.GetBytes(token), PaddingMode.PKCS7);
        return [new XElement(v.Api + "encodedExchangeToken", Convert.ToBase64String(encoded)),
            new XElement(v.Api + "tokenValidityFrom", Ts(from)),
            new XElement(v.Api + "tokenValidityTo", Ts(to))];
    }

    object?[] ManageInvoice(Ver v, XElement req)
    {
        string token = req.Element(v.Api + "exchangeToken")?.Value.Trim() ?? "";
        if (!tokens.TryRemove(token, out var validTo) || validTo < DateTime.UtcNow)
            throw new NavError(400, "INVALID_EXCHANGE_TOKEN", "Unknown, used or expired exchange token");
        string id = RandomNumberGenerator.GetString(Alnum, 16);
        txs[id] = new Tx(v, RequestVersion(v, req), Ops(v, req).Select(o => Check(v, o)).ToList());
        return [new XElement(v.Api + "transactionId", id)];
    }

    /// <summary>
    /// Checks only base64, well-formed XML, root name, invoice number and supplier tax number,
    /// whereas the NAV service validates the invoice against the full schema and its business
    /// rules.
    /// </summary>
    Outcome Check(Ver v, Op o)
    {
        XNamespace d = v.Data;
        XElement inv;
        try { inv = XDocument.Load(new MemoryStream(Convert.FromBase64String(o.Data))).Root!; }
        catch (Exception e) when (e is FormatException or XmlException)
        {
            return new(o.Index, o.Data, "technical", "SCHEMA_VIOLATION", "The invoice is not base64 encoded well-formed XML: " + e.Message);
        }
        string rootName = v == V1 ? "Invoice" : "InvoiceData";
        if (inv.Name != d + rootName)
            return new(o.Index, o.Data, "technical", "SCHEMA_VIOLATION", $"The invoice root must be {rootName} in namespace {d.NamespaceName}");
        XElement? number = v == V1
            ? inv.Element(d + "invoiceExchange")?.Element(d + "invoiceHead")?.Element(d + "invoiceData")?.Element(d + "invoiceNumber")
            : inv.Element(d + "invoiceNumber");
        if (string.IsNullOrWhiteSpace(number?.Value))
            return new(o.Index, o.Data, "technical", "SCHEMA_VIOLATION", "invoiceNumber missing");
        string? supplier = inv.Descendants(d + "supplierTaxNumber").FirstOrDefault()?.Element(d + "taxpayerId")?.Value.Trim();
        if (supplier != user.TaxNumber)
            return new(o.Index, o.Data, "business", "SUPPLIER_TAX_NUMBER_MISMATCH", $"supplierTaxNumber/taxpayerId '{supplier}' is not the user's tax number");
        return new(o.Index, o.Data, null, null, null);
    }

    /// <summary>
    /// Results are final as soon as manageInvoice returns, either DONE or ABORTED, whereas the NAV
    /// service processes invoices asynchronously and can first report RECEIVED or PROCESSING.
    /// </summary>
    object?[] QueryStatus(Ver v, XElement req)
    {
        XNamespace a = v.Api;
        string id = req.Element(a + "transactionId")?.Value.Trim() ?? "";
        if (!txs.TryGetValue(id, out var tx) || tx.V != v) throw Bad($"Unknown transactionId '{id}'");
        bool original = req.Element(a + "returnOriginalRequest") is { } r && XmlConvert.ToBoolean(r.Value.Trim());
        return [new XElement(a + "processingResults",
            tx.Results.Select(o => new XElement(a + "processingResult",
                new XElement(a + "index", o.Index),
                new XElement(a + "invoiceStatus", o.Kind == null ? "DONE" : "ABORTED"),
                o.Kind == null ? null : new XElement(a + (o.Kind + "ValidationMessages"),
                    new XElement(a + "validationResultCode", "ERROR"),
                    new XElement(a + "validationErrorCode", o.Code),
                    new XElement(a + "message", o.Message!.Length > 500 ? o.Message[..500] : o.Message)),
                new XElement(a + "compressedContentIndicator", "false"),
                original ? new XElement(a + "originalRequest", o.Data) : null)),
            new XElement(a + "originalRequestVersion", tx.RequestVersion))];
    }

    /// <summary>
    /// Validity here rests only on the check digit of the eight digits, and the name is made up
    /// from the number, whereas the NAV service looks the taxpayer up in its register.
    /// </summary>
    object?[] QueryTaxpayer(Ver v, XElement req)
    {
        XNamespace a = v.Api;
        string n = req.Element(a + "taxNumber")?.Value.Trim() ?? "";
        if (!Regex.IsMatch(n, "^[0-9]{8}$")) throw Bad("taxNumber must be 8 digits");
        int[] w = [9, 7, 3, 1, 9, 7, 3];
        int sum = Enumerable.Range(0, 7).Sum(i => (n[i] - '0') * w[i]);
        bool valid = (10 - sum % 10) % 10 == n[7] - '0';
        return [new XElement(a + "taxpayerValidity", valid ? "true" : "false"),
            valid ? new XElement(a + "taxpayerData",
                new XElement(a + "taxpayerName", $"Teszt Adózó {n} Kft."),
                v == V2 ? new XElement(a + "taxNumberDetail", new XElement(v.Data + "taxpayerId", n)) : null) : null];
    }
}
