// Stand-in for the licence server that Licensing.LicenseService posts to. It records requests in
// memory and answers their checks, but always refuses: it never grants a licence.
using System.Collections.Concurrent;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var requests = new ConcurrentDictionary<string, (string HardwareId, string CustomerName)>();
var lastRequestNo = 0;

app.MapPost("/functions/v1/license", (JsonElement body) =>
{
    string Field(string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    switch (Field("action"))
    {
        case "request":
            var requestNo = Interlocked.Increment(ref lastRequestNo).ToString();
            requests[requestNo] = (Field("hardwareId"), Field("customerName"));
            return Results.Ok(new { ok = true, requestNo });
        case "check":
            if (!requests.TryGetValue(Field("requestNo"), out var request) || request.HardwareId != Field("hardwareId"))
                return Results.NotFound(new { ok = false, message = "رقم الطلب غير معروف لهذا الجهاز." });
            return Results.Ok(new
            {
                ok = true,
                status = "مرفوض",
                note = "هذا الخادم البديل لا يمنح أي ترخيص.",
                customerName = request.CustomerName
            });
        default:
            return Results.BadRequest(new { ok = false, message = "إجراء غير معروف." });
    }
});

app.Run();
