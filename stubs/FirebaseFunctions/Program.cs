// Stand-in for the backend's callable functions. The backend is a licence server, so this always
// refuses: no key, device id, setting or date gets an activation or the server list from it.
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/getDeviceActivation", () => Results.Json(new
{
    result = new { status = new { status = "trial_unavailable", reason = "This backend stand-in grants no activation." } }
}));
app.MapPost("/activateDevice", () => Error(StatusCodes.Status404NotFound, "NOT_FOUND", "License key was not found."));
app.MapPost("/getVpnServers", () => Error(StatusCodes.Status403Forbidden, "PERMISSION_DENIED", "This device has no activation."));

app.Run();

static IResult Error(int statusCode, string status, string message) =>
    Results.Json(new { error = new { status, message } }, statusCode: statusCode);
