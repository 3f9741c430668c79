// A stand-in for two outside services, written for this project: the Cleverbridge REST API (billing) and the
// GAR subscription service (under /gar/), on 127.0.0.1, answering the calls 004's CleverbridgeActionNew and
// Gar make. Billing answers as an account without purchases: unknown subscriptions read as deactivated with
// no items, prices are zero. Only POST /stand-in/subscription?id=&productid=&quantity= (a test's own call)
// makes a subscription active; the subscription calls then change its items.
// Usage: dotnet stubs/Cleverbridge/bin/Debug/net10.0/Cleverbridge.dll [port]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var port = args.Length > 0 ? args[0] : "8091";
var subscriptions = new Dictionary<string, JsonObject>();
var gar = new Dictionary<string, string>();
var schools = new Dictionary<string, string[]>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Cleverbridge and GAR stand-in on 127.0.0.1:{port}");
while (true)
{
    var ctx = listener.GetContext();
    var req = ctx.Request;
    string body = new StreamReader(req.InputStream).ReadToEnd(), path = req.Url.AbsolutePath.ToLowerInvariant();
    int status = 200; string reply;
    try { reply = path.StartsWith("/gar/") ? Gar(req.HttpMethod, req.Url.AbsolutePath[5..], body, ref status) : Billing(path, req.QueryString, body, ref status); }
    catch (Exception e) { status = 400; reply = e.Message; }
    try
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = path.StartsWith("/gar/") ? "application/xml" : "application/json";
        if (status != 204) ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply ?? ""));
        ctx.Response.Close();
    }
    catch (ObjectDisposedException) { } // answered already (411 to a POST without a length)
}

string Billing(string path, System.Collections.Specialized.NameValueCollection query, string body, ref int status)
{
    var request = body.Length > 0 ? JsonNode.Parse(body).AsObject() : new JsonObject();
    string id = (string)request["SubscriptionId"] ?? query["subscriptionid"];
    JsonObject sub = id != null && subscriptions.TryGetValue(id, out var s) ? s : null;
    var items = sub?["Items"].AsArray();
    bool preview = (bool?)request["AlignmentSettings"]?["GetCustomerPricePreviewOnly"] ?? false;
    var ok = new JsonObject { ["ResultMessage"] = "OK" };
    switch (path)
    {
        case "/stand-in/subscription":
            subscriptions[query["id"]] = new JsonObject { ["Subscriptionstatus"] = 1, ["Items"] = new JsonArray(Item(query["productid"], int.Parse(query["quantity"]), 1)) };
            return ok.ToJsonString();
        case "/subscription/getsubscription":
            return new JsonObject { ["Subscription"] = sub?.DeepClone() ?? new JsonObject { ["Subscriptionstatus"] = 3, ["Items"] = new JsonArray() } }.ToJsonString();
        case "/product/getproductprice":
            var products = new JsonArray();
            foreach (var p in query["productids"].Split(','))
                products.Add(new JsonObject { ["Id"] = p, ["ProductPrices"] = new JsonArray(Prices(query["currencyids"])) });
            return new JsonObject { ["Products"] = products, ["ResultMessage"] = "OK" }.ToJsonString();
        case "/cart/generatecartpreview":
            // The request's cart is ignored here: every preview is one EUR item with a gross price
            // of 0, whereas Cleverbridge prices the items and currency it is sent.
            return new JsonObject { ["Cart"] = new JsonObject { ["CurrencyId"] = "EUR", ["CartItems"] = new JsonArray(new JsonObject { ["TotalPrice"] = new JsonObject { ["CurrencyId"] = "EUR", ["Gross"] = 0 } }) } }.ToJsonString();
        case "/urlgenerator/generateusersessionurl":
            // The TargetUrl comes back unchanged, with no session attached, whereas Cleverbridge
            // answers with a URL of its own for the user's session.
            return new JsonObject { ["Url"] = (string)request["TargetUrl"], ["ResultMessage"] = "OK" }.ToJsonString();
    }
    if (!path.StartsWith("/subscription/")) { status = 404; return "{\"ResultMessage\":\"unknown call\"}"; }
    if (sub == null) { status = 404; return "{\"ResultMessage\":\"unknown subscription\"}"; }
    switch (path)
    {
        case "/subscription/updatesubscriptionitem":
            if (!preview)
                foreach (var i in items)
                    if ((int)i["RunningNo"] == (int)request["RunningNumber"]) { i["Quantity"] = (int)request["Quantity"]; i["ProductId"] = (string)request["ProductId"] ?? (string)i["ProductId"]; }
            break;
        case "/subscription/addsubscriptionitem":
            if (!preview) items.Add(Item((string)request["ProductId"], (int)request["Quantity"], items.Max(i => (int)i["RunningNo"]) + 1));
            break;
        case "/subscription/deactivatesubscriptionitems":
        case "/subscription/reinstatesubscriptionitems":
            bool reinstate = path.EndsWith("reinstatesubscriptionitems");
            var running = request["Items"].AsArray().Select(n => (int)n).ToList();
            foreach (var i in items)
                if (running.Contains((int)i["RunningNo"])) i["Deactivated"] = !reinstate; // a deactivated item stays current
            sub["Subscriptionstatus"] = items.Any(i => !((bool?)i["Deactivated"] ?? false)) ? 1 : 3;
            break;
        case "/subscription/updatenextbillingdate":
        case "/subscription/alignsubscriptions":
        case "/subscription/updatesubscriptionitemprice":
            break; // nothing the code reads back changes
        default:
            status = 404; return "{\"ResultMessage\":\"unknown call\"}";
    }
    return new JsonObject { ["AlignmentCustomerGrossPrice"] = 0, ["AlignmentCustomerVatPrice"] = 0, ["AlignmentCustomerNetPrice"] = 0, ["NextBillingCustomerGrossPrice"] = 0,
        ["NextBillingCustomerVatPrice"] = 0, ["NextBillingCustomerNetPrice"] = 0, ["PriceCurrencyId"] = (string)request["CustomerPrice"]?["CurrencyId"] ?? "EUR", ["ResultMessage"] = "OK" }.ToJsonString();
}

static JsonObject Item(string product, int quantity, int running) =>
    new() { ["ProductId"] = product, ["Quantity"] = quantity, ["RunningNo"] = running, ["IsCurrent"] = true };

static JsonObject Prices(string currency) =>
    new() { ["CurrencyId"] = currency, ["Quantity"] = 1, ["SinglePriceNet"] = 0, ["SinglePriceVat"] = 0, ["SinglePriceGross"] = 0, ["TotalPriceNet"] = 0, ["TotalPriceVat"] = 0, ["TotalPriceGross"] = 0 };

// GAR: subscriptions by id (PUT creates, POST updates, DELETE removes), the schools they were created for,
// and the list.
string Gar(string method, string name, string body, ref int status)
{
    if (name == "etablissements/etablissements.xml")
        return new XElement("listEtablissement", schools.Values.SelectMany(x => x).Distinct().Select(uai => new XElement("etablissement", new XElement("uai", uai)))).ToString();
    if (name == "MW_abonnements" && method == "POST")
        return "<abonnements>" + string.Concat(gar.Values) + "</abonnements>";
    bool known = gar.ContainsKey(name);
    string error = $"<erreur><message>{method} {name}: {(known ? "exists already" : "unknown subscription")}</message></erreur>";
    switch (method)
    {
        case "PUT" when !known:
            gar[name] = body; status = 201;
            schools[name] = XElement.Parse(body).Descendants().Where(e => e.Name.LocalName == "uaiEtab").Select(e => e.Value).ToArray();
            return body;
        case "POST" when known: gar[name] = body; return body;
        case "DELETE" when known: gar.Remove(name); schools.Remove(name); status = 204; return null;
        default: status = known ? 409 : 404; return error;
    }
}
