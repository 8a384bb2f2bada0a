using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Platform;
using CyteZo.Core.Utils;

namespace CyteZo.Core.Services;

/// <summary>
/// HTTP client of the CyteZo portal at <see cref="ApiConfig.ApiUrl"/>: licence activation and
/// metric reports. Each call uses the config's timeout and retries transient errors
/// (no answer, 408, 429, 5xx) <see cref="ApiConfig.MaxRetryCount"/> times.
/// </summary>
public sealed class CyteZoApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ConfigurationManager _config;
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan }; // per call, from the config

    public CyteZoApiClient(ConfigurationManager config)
    {
        _config = config;
    }

    /// <summary>
    /// Activates this machine with a licence key. On success the config gets the instance id,
    /// the api key, the time of the change and the seal that binds them to this machine.
    /// </summary>
    public async Task<ApiResponse<ActivationData>> ActivateLicenseAsync(string licenseKey, string fingerprint, string hostname, string osVersion, CancellationToken ct = default)
    {
        var body = new { licenseKey = licenseKey.Trim(), fingerprint, hostname, osVersion };
        ApiResponse<ActivationData> response = await SendAsync<ActivationData>("instances/activate", body, null, ct);
        if (!response.Success)
        {
            return response;
        }

        if (response.Data is not { InstanceId: > 0 } data || string.IsNullOrEmpty(data.ApiKey))
        {
            return new ApiResponse<ActivationData> { Success = false, StatusCode = response.StatusCode, Message = "Die Antwort des Portals nennt keine Instanz." };
        }

        _config.UpdateConfig(c =>
        {
            c.InstanceId = data.InstanceId;
            c.ApiKey = data.ApiKey;
            c.ActivationChangedAtUtc = DateTime.UtcNow;
            EntitlementService.Seal(c);
        });
        return response;
    }

    /// <summary>Reports the volumes' sizes for the registered instance, authenticated by its api key.</summary>
    public Task<ApiResponse<JsonElement>> ReportMetricsAsync(IReadOnlyList<VolumeInfo> volumes, CancellationToken ct = default)
    {
        ApiConfig config = _config.Config;
        var body = new { hostname = FingerprintGenerator.GetHostname(), reportedAtUtc = DateTime.UtcNow, volumes };
        return SendAsync<JsonElement>($"instances/{config.InstanceId}/metrics", body, config.ApiKey, ct);
    }

    private async Task<ApiResponse<T>> SendAsync<T>(string route, object body, string? apiKey, CancellationToken ct)
    {
        ApiConfig config = _config.Config;
        string url = config.ApiUrl + "/" + route;
        for (int attempt = 0; ; attempt++)
        {
            ApiResponse<T> result;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, config.TimeoutSeconds)));
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: Json) };
                    if (apiKey != null)
                    {
                        request.Headers.Add("X-Api-Key", apiKey);
                    }
                    using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token);
                    result = Read<T>((int)response.StatusCode, response.ReasonPhrase, await response.Content.ReadAsStringAsync(timeout.Token));
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    result = new ApiResponse<T> { Success = false, IsTransientError = true, Message = "Das Portal hat nicht rechtzeitig geantwortet." };
                }
                catch (HttpRequestException ex)
                {
                    result = new ApiResponse<T> { Success = false, IsTransientError = true, Message = ex.Message };
                }
            }

            if (!result.IsTransientError || attempt >= config.MaxRetryCount)
            {
                return result;
            }
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, config.RetryDelaySeconds) * (attempt + 1)), ct);
        }
    }

    private static ApiResponse<T> Read<T>(int status, string? reason, string content)
    {
        ApiResponse<T>? parsed = null;
        try
        {
            parsed = JsonSerializer.Deserialize<ApiResponse<T>>(content, Json);
        }
        catch (JsonException)
        {
            // Not the portal's JSON (a proxy page, an empty body): the status line tells what happened.
        }

        parsed ??= new ApiResponse<T>();
        parsed.Success = status is >= 200 and < 300 && parsed.Success;
        parsed.StatusCode = status;
        parsed.IsTransientError = status is 408 or 429 or >= 500;
        if (string.IsNullOrWhiteSpace(parsed.Message) && !parsed.Success)
        {
            parsed.Message = $"HTTP {status} {reason}".TrimEnd();
        }
        return parsed;
    }
}

/// <summary>What the portal grants at activation.</summary>
public class ActivationData
{
    public int InstanceId { get; set; }
    public string? ApiKey { get; set; }
}
