// Stand-in for the vendor's licence-request service, which cannot be had here. It reads the request
// the management window sends (LicenseRequestClient), marks a missing name or phone as the window
// expects, and otherwise always refuses: no licence can be requested or issued on these machines.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BackupAgent.Stubs;

public sealed class LicenseRequestService : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LicenseRequestService(WebApplication app) => _app = app;

    /// <summary>The base address, to be put in BACKUPAI_LICENSE_REQUEST_URL.</summary>
    public string Url => _app.Urls.First();

    /// <summary>Listens on a free 127.0.0.1 port.</summary>
    public static async Task<LicenseRequestService> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapPost("/api/license-requests", (LicenseRequestForm form) =>
            string.IsNullOrWhiteSpace(form.Name) ? Refuse("name", "نام را وارد کنید.", StatusCodes.Status400BadRequest)
            : string.IsNullOrWhiteSpace(form.Phone) ? Refuse("phone", "شمارهٔ تماس را وارد کنید.", StatusCodes.Status400BadRequest)
            : Refuse(null, "ثبت درخواست لایسنس در این نسخه ممکن نیست.", StatusCodes.Status503ServiceUnavailable));
        await app.StartAsync();
        return new LicenseRequestService(app);
    }

    private static IResult Refuse(string? field, string message, int status) =>
        Results.Json(new { ok = false, error = field is null ? "unavailable" : "invalid", field, message }, statusCode: status);

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>Only the fields this stand-in checks; the rest of the request is read past.</summary>
    public sealed record LicenseRequestForm(string? Name, string? Phone);
}
