// STAND-IN: not the ValdeRio licence server, which cannot be had here. It answers the four routes
// LicenseServerClient calls, reads each request as the client sends it, and refuses every one, so a
// copy pointed at it (VALDERIO_LICENSE_SERVER) can go through activation and stay unlicensed. It
// holds no signing key and issues no token.
using ValdeRio.Licensing;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapPost("api/license/activate", (ActivationRequest request) =>
{
    app.Logger.LogInformation("Activation of {Key} (app {Version}) refused.", request.LicenseKey, request.AppVersion);
    return Results.Json(
        ActivationResponse.Failure("unknown_key", "This key is not known to the licence server. Check it and try again."),
        statusCode: StatusCodes.Status403Forbidden);
});

app.MapGet("api/license/validate", (string key, string? hardwareId) =>
{
    app.Logger.LogInformation("Validation of {Key} on {HardwareId} answered not valid.", key, hardwareId);
    return Results.Json(new ValidationResponse { Ok = true, Valid = false, Status = "invalid" });
});

app.MapPost("api/license/deactivate", (DeactivationRequest request) =>
{
    // The client reads only the status: anything but success means no seat was freed.
    app.Logger.LogInformation("Deactivation of {Key} freed nothing.", request.LicenseKey);
    return Results.NotFound();
});

app.MapPost("api/license/claim/itch", (ItchClaimRequest request) =>
{
    // The same neutral words whether or not the address is known, as the client expects.
    app.Logger.LogInformation("itch.io claim received.");
    return Results.Json(new ItchClaimResponse
    {
        Ok = false,
        Message = "If that address bought ValdeRio on itch.io, the key is on its way.",
    });
});

app.Run();
