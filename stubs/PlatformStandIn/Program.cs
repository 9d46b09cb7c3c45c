// Access platform stand-in: a small web service answering every endpoint that PureAccessDao calls.
// It checks each request's basic credentials against its data file (--data), serves the tenant,
// the AD configuration and the field and group mappings from it, keeps what it receives and gives
// it back at GET /received. The update endpoints set the matching Update flag; a flag is cleared
// when what it asks for arrives. The form-parameter calls come with a JSON content type, so their
// raw body is read as a form.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonNode.Parse(File.ReadAllText(app.Configuration["data"]))!.AsObject();
var received = new JsonObject { ["fields"] = null, ["groups"] = new JsonArray(), ["groupFields"] = new JsonArray(), ["fullSyncChunks"] = new JsonArray(), ["partialSyncs"] = new JsonArray(), ["messages"] = new JsonArray() };
var gate = new object();

app.Use(async (context, next) =>
{
    string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(data["username"] + ":" + data["password"]));
    if (context.Request.Headers.Authorization.ToString() != expected)
    {
        context.Response.StatusCode = 401;
        return;
    }
    using var reader = new StreamReader(context.Request.Body);
    context.Items["body"] = await reader.ReadToEndAsync();
    await next();
});

string Body(HttpContext context) => (string)context.Items["body"];
JsonNode Json(HttpContext context) => JsonNode.Parse(Body(context));
string Form(HttpContext context, string key) => QueryHelpers.ParseQuery(Body(context))[key];
JsonNode Snapshot(JsonNode node) { lock (gate) return node?.DeepClone(); }
IResult Keep(Action change) { lock (gate) change(); return Results.Ok(); }

app.MapPost("/api/v0/authentication/pingPureAccessForADConnect", () => Results.Ok());

var api = app.MapGroup("/api/v0/activedirectory");
api.MapGet("/getTenantForActiveDirectoryByUser", () => Results.Json(Snapshot(data["tenant"])));
api.MapGet("/getADConfigurationByTenantId", () => data["configuration"] == null ? Results.NotFound() : Results.Json(Snapshot(data["configuration"])));
api.MapGet("/getADFieldMapping", () => Results.Json(Snapshot(data["fieldMapping"])));
api.MapGet("/getADGroupMapping", () => Results.Json(Snapshot(data["groupMapping"])));

api.MapPost("/updateADConfig", (HttpContext c) => Keep(() => data["configuration"]["Update"] = (bool)Json(c)["update"]));
api.MapPost("/updateADFields", (HttpContext c) => Keep(() => data["fieldMapping"]["Update"] = (bool)Json(c)["update"]));
api.MapPost("/updateADGroups", (HttpContext c) => Keep(() => data["groupMapping"]["Update"] = (bool)Json(c)["update"]));

api.MapPost("/saveADFields", (HttpContext c) => Keep(() =>
{
    received["fields"] = JsonNode.Parse((string)Json(c)["adFields"]);
    data["fieldMapping"]["Update"] = false;
}));
api.MapPost("/saveADGroups", (HttpContext c) => Keep(() =>
{
    var body = Json(c);
    if ((bool)body["isFirstGroupChunk"]) received["groups"] = new JsonArray();
    foreach (var group in JsonNode.Parse((string)body["groups"]).AsArray()) received["groups"].AsArray().Add(group?.DeepClone());
    data["groupMapping"]["Update"] = false;
}));
api.MapPost("/doADFullSyncChunk", (HttpContext c) => Keep(() =>
{
    var chunk = Json(c);
    received["fullSyncChunks"].AsArray().Add(chunk);
    if ((bool)chunk["isFullSyncComplete"]) data["configuration"]["Update"] = false;
}));
api.MapPost("/doADPartialSync", (HttpContext c) => Keep(() =>
    received["partialSyncs"].AsArray().Add(new JsonObject { ["tenantId"] = Form(c, "tenantId"), ["users"] = JsonNode.Parse(Form(c, "users")) })));
api.MapPost("/saveADGroupFields", (HttpContext c) => Keep(() => received["groupFields"] = JsonNode.Parse(Form(c, "fields"))));
api.MapPost("/postADMessage", (HttpContext c) => Keep(() => received["messages"].AsArray().Add(Form(c, "message"))));

app.MapGet("/received", () => Results.Json(Snapshot(received)));
app.Run();
