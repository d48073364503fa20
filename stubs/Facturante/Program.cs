// STAND-IN for Facturante's API (it is not Facturante, and AFIP is never called): a small HTTP server on
// 127.0.0.1 with one company account that issues tokens, authorises documents by CAE (its own numbering
// and codes) or takes those signed by CAEA, and answers with the CAEA periods and numbers. State is in memory.
// Usage: Facturante <port> <user> <password> <company CUIT> <contingency (CAEA) point of sale>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = int.Parse(args[0]);
string user = args[1], password = args[2];
long cuit = long.Parse(args[3].Replace("-", ""));
int caeaPos = int.Parse(args[4]);
// type, general type, the fullNumber's prefix with its series (as in "FA A 2-182": pos 2, number 182), AFIP's code
(int Type, int General, string Prefix, string Afip)[] kinds = [(1, 1, "FA A", "1"), (1, 2, "NC A", "3"), (3, 1, "FA B", "6"), (3, 2, "NC B", "8")];
var tokens = new HashSet<string>();
var authorised = new HashSet<string>();
var lastNumbers = new Dictionary<(int, int, int), int>();
var caeaNumbers = kinds.ToDictionary(k => (k.Type, k.General), k => new SortedSet<int>());

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Facturante stand-in on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    int status;
    JsonNode answer;
    try
    {
        var body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
        (status, answer) = context.Request.Url.AbsolutePath.Trim('/') switch
        {
            "Token" => Token(body),
            "ElectronicDocument" => Sign(context.Request.Headers["Authorization"], body.AsArray()),
            _ => (404, Error("Recurso inexistente"))
        };
    }
    catch (Exception ex) when (ex is InvalidDataException || ex is System.Text.Json.JsonException || ex is InvalidOperationException)
    {
        (status, answer) = (400, Error(ex.Message));
    }
    Console.WriteLine($"{context.Request.Url.AbsolutePath} {status}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

JsonNode Error(string message) => new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }) };

(int, JsonNode) Token(JsonNode auth)
{
    if ((string)auth["Username"] != user || (string)auth["Password"] != password)
        return (401, Error("Usuario o contraseña incorrectos"));
    string token = Guid.NewGuid().ToString("N");
    tokens.Add(token);
    return (200, new JsonObject { ["response"] = new JsonObject { ["token"] = token } });
}

(int, JsonNode) Sign(string authorization, JsonArray documents)
{
    if (authorization == null || !tokens.Contains(authorization.Replace("Bearer ", "")))
        return (401, Error("Token inválido"));
    var signed = new JsonArray(documents.Select(SignDocument).ToArray());
    return (200, new JsonObject { ["response"] = new JsonObject { ["documents"] = signed, ["contingencyData"] = ContingencyData() } });
}

JsonNode SignDocument(JsonNode document)
{
    var header = document["header"];
    var detail = header["detail"];
    var receiver = header["receiver"];
    var kind = kinds.FirstOrDefault(k => k.Type == (int)header["documentType"] && k.General == (int)header["documentGeneralType"]);
    string code = (string)header["identification"][0]["Code"];
    if (kind.Prefix == null) throw new InvalidDataException("Tipo de comprobante no válido");
    if (authorised.Contains(code)) throw new InvalidDataException($"Ya existe en Facturante un Comprobante emitido para la empresa con el código {code}");
    if (document["items"] is not JsonArray items || items.Count == 0) throw new InvalidDataException("El comprobante no tiene items");
    if (kind.Type == 1 && receiver == null) throw new InvalidDataException("La Factura A requiere un receptor");

    int pos = (int)detail["pos"];
    string caea = (string)detail["fiscalAuthorizationCode"];
    int number;
    string authorizationCode, expires;
    if (caea == null)
    {
        number = lastNumbers[(pos, kind.Type, kind.General)] = lastNumbers.GetValueOrDefault((pos, kind.Type, kind.General)) + 1;
        authorizationCode = "7" + Random.Shared.NextInt64(1_000_000_000_000, 10_000_000_000_000);
        expires = DateTime.Today.AddDays(10).ToString("yyyy-MM-dd");
    }
    else
    {
        var period = Periods().FirstOrDefault(p => p.Code == caea);
        if (period.Code == null) throw new InvalidDataException($"El CAEA {caea} no corresponde al periodo actual ni al siguiente");
        number = (int)detail["authorizedNumber"];
        if (!caeaNumbers[(kind.Type, kind.General)].Add(number)) throw new InvalidDataException($"El número {number} ya fue informado por CAEA");
        authorizationCode = caea;
        expires = period.Thru.ToString("yyyy-MM-dd");
    }
    authorised.Add(code);

    double total = Math.Round(Modify(items.Sum(i => Modify((int)i["quantity"] * (double)i["price"]["unitprice"], i["modifications"])), header["modifications"]), 2);
    var qr = new JsonObject
    {
        ["ver"] = 1, ["fecha"] = DateTime.Today.ToString("yyyy-MM-dd"), ["cuit"] = cuit, ["ptoVta"] = pos, ["tipoCmp"] = kind.Afip, ["nroCmp"] = number,
        ["importe"] = total, ["moneda"] = "PES", ["ctz"] = 1,
        ["tipoDocRec"] = receiver == null ? "99" : ((int)receiver["documentType"]) switch { 1 => "80", 3 => "91", 4 => "94", _ => "96" },
        ["nroDocRec"] = receiver == null ? 0 : long.Parse((string)receiver["documentNumber"]),
        ["tipoCodAut"] = caea == null ? "E" : "A", ["codAut"] = long.Parse(authorizationCode)
    };
    var signed = new JsonObject
    {
        ["identifications"] = new JsonObject { ["internalId"] = authorised.Count, ["externalId"] = code },
        ["state"] = new JsonObject { ["id"] = 3, ["state"] = "AUTHORIZED" },
        ["fiscalData"] = new JsonObject
        {
            ["fiscalAuthorizationMode"] = caea == null ? "CAE" : "CAEA", ["fullNumber"] = $"{kind.Prefix} {pos}-{number}",
            ["nationalAuthorizationCode"] = authorizationCode, ["nationalAuthorizationCodeExpires"] = expires, ["governmentMessage"] = ""
        },
        ["accessData"] = new JsonObject { ["fiscalQrUrl"] = "https://www.afip.gob.ar/fe/qr/?p=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(qr.ToJsonString())) },
        ["total"] = total
    };
    // entrega por e-mail: se escribe en el log
    if (header["settings"]?["deliveryDetails"]?["Method"]?.AsArray().Any(m => (int)m["DeliveryMethod"] == 1) == true)
        foreach (var mail in receiver?["Mails"]?.AsArray() ?? [])
            Console.WriteLine($"E-mail a {mail["Mail"]}: {signed.ToJsonString()}");
    return signed;
}

// 1 importe, 2 porcentaje; 1 descuento, 2 recargo
double Modify(double amount, JsonNode modifications)
{
    foreach (var m in modifications?.AsArray() ?? [])
    {
        double value = (int)m["AmountType"] == 2 ? amount * (double)m["Amount"] / 100 : (double)m["Amount"];
        amount += (int)m["Type"] == 1 ? -value : value;
    }
    return amount;
}

// AFIP's CAEA periods are fortnights: the current one and the next
(DateTime From, DateTime Thru, string Code)[] Periods()
{
    var current = Fortnight(DateTime.Today);
    return [current, Fortnight(current.Thru.AddDays(1))];
}

(DateTime From, DateTime Thru, string Code) Fortnight(DateTime day)
{
    var from = new DateTime(day.Year, day.Month, day.Day <= 15 ? 1 : 16);
    var thru = day.Day <= 15 ? from.AddDays(14) : from.AddDays(-15).AddMonths(1).AddDays(-1);
    return (from, thru, $"3{from:yyyyMM}{(day.Day <= 15 ? 1 : 2)}{caeaPos:D6}");
}

JsonNode ContingencyData()
{
    var periods = Periods().Select(p => new JsonObject { ["authorizationCode"] = p.Code, ["validFrom"] = $"{p.From:s}", ["validThru"] = $"{p.Thru:s}" }).ToArray();
    var lastCaea = kinds.Select(k => new JsonObject { ["generalType"] = k.General, ["documentType"] = k.Type, ["lastNumber"] = caeaNumbers[(k.Type, k.General)].LastOrDefault() });
    var contingencyPos = new JsonObject
    {
        ["id"] = caeaPos, ["prefix"] = caeaPos.ToString("D4"), ["currentPeriod"] = periods[0], ["nextPeriod"] = periods[1], ["lastNumbers"] = new JsonArray(lastCaea.ToArray())
    };
    return new JsonObject { ["contingencyDetail"] = new JsonArray(new JsonObject { ["posId"] = caeaPos, ["prefix"] = caeaPos.ToString("D4"), ["contingencyPos"] = contingencyPos }) };
}
