// Stands in for the CyteZo portal that ApiConfig.BaseUrl names (licence activation and metric
// reports), for runs and tests on this machine; the client reaches it through CYTEZO_PORTAL_URL.
// It is a licence server that has sold no licence: it knows no licence key, so it refuses every
// activation, and having activated no instance, it refuses every metric report as not licensed.
using System.Text.Json.Serialization;

namespace CyteZo.Portal;

public static class PortalApp
{
    /// <summary>Where it listens unless --urls (or ASPNETCORE_URLS) says otherwise.</summary>
    public const string DefaultUrl = "http://127.0.0.1:5090";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        string? urls = builder.Configuration["urls"];
        builder.WebHost.UseUrls(string.IsNullOrWhiteSpace(urls) ? DefaultUrl : urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        WebApplication app = builder.Build();
        app.MapPost("/api/v1/instances/activate", (ActivationRequest? request) => Activate(request));
        app.MapPost("/api/v1/instances/{id:int}/metrics", (int id, HttpRequest http, MetricReport? report) =>
            ReportMetrics(id, http.Headers["X-Api-Key"].ToString(), report));
        return app;
    }

    private static IResult Activate(ActivationRequest? request)
    {
        var errors = new Dictionary<string, List<string>>();
        if (string.IsNullOrWhiteSpace(request?.LicenseKey))
        {
            errors["licenseKey"] = new() { "A licence key is required." };
        }
        if (string.IsNullOrWhiteSpace(request?.Fingerprint))
        {
            errors["fingerprint"] = new() { "A device fingerprint is required." };
        }
        if (errors.Count > 0)
        {
            return Refuse(StatusCodes.Status400BadRequest, "The activation request is incomplete.", errors);
        }

        // The licence store of this portal is empty: no key is known.
        return Refuse(StatusCodes.Status404NotFound, "This licence key is not known to the portal.");
    }

    private static IResult ReportMetrics(int id, string apiKey, MetricReport? report)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return Refuse(StatusCodes.Status401Unauthorized, "An API key is required.");
        }
        if (report?.Volumes == null || report.Volumes.Count == 0)
        {
            return Refuse(StatusCodes.Status400BadRequest, "The report holds no volumes.");
        }

        // Only instances this portal activated may report, and it has activated none.
        return Refuse(StatusCodes.Status403Forbidden, $"Instance {id} is not licensed.");
    }

    private static IResult Refuse(int status, string message, Dictionary<string, List<string>>? errors = null) =>
        Results.Json(new Answer(false, message, errors, status), statusCode: status);

    private sealed record Answer(
        bool Success,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, List<string>>? Errors,
        int StatusCode);

    public sealed record ActivationRequest(string? LicenseKey, string? Fingerprint, string? Hostname, string? OsVersion);

    public sealed record MetricReport(string? Hostname, DateTime? ReportedAtUtc, List<ReportedVolumeSize>? Volumes);

    public sealed record ReportedVolumeSize(string? Identifier, string? FileSystem, long TotalBytes, long FreeBytes, bool IsNetwork);
}
