using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyteZo.Core.Models.Api;
using CyteZo.Core.Security;
using CyteZo.Core.Utils;

namespace CyteZo.Core.Services;

/// <summary>
/// The local configuration (<see cref="ConfigMigration.ConfigFileName"/>) in the active config
/// directory. The api key is held in clear and stored protected.
/// </summary>
public sealed class ConfigurationManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly object _gate = new();
    private readonly string _directory;
    private readonly ISecretProtector _protector = SecretProtector.Create();

    /// <summary>
    /// Without a directory, <see cref="ConfigMigration.Run"/> decides at start whether the
    /// default or the legacy directory is active; the service mode passes its own directory.
    /// </summary>
    public ConfigurationManager(string? configDirectory = null, ServiceConfigLocation? service = null)
    {
        if (string.IsNullOrWhiteSpace(configDirectory))
        {
            ConfigMigration.Outcome outcome = ConfigMigration.Run(LegacyWindowsConfigDirectory, DefaultConfigDirectory, service!);
            if (outcome.Error != null)
            {
                DebugLogger.LogError("Config migration failed: " + outcome, outcome.Error);
            }
            configDirectory = outcome.ActiveDirectory;
        }

        _directory = configDirectory;
        Config = Load();
    }

    /// <summary>
    /// The fixed shared folder the Windows service also reads (all users' application data);
    /// elsewhere <see cref="AppPaths.DataRoot"/>.
    /// </summary>
    public static string DefaultConfigDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elnezo", "CyteZo")
        : AppPaths.DataRoot;

    /// <summary>The old, per-user Windows folder; elsewhere the same as <see cref="DefaultConfigDirectory"/>.</summary>
    public static string LegacyWindowsConfigDirectory => AppPaths.DataRoot;

    public ApiConfig Config { get; private set; }

    public string GetConfigDirectory() => _directory;

    /// <summary>
    /// Reads the file again, so what another manager on this folder saved (the window or the
    /// background service) counts here.
    /// </summary>
    public void Reload()
    {
        lock (_gate)
        {
            Config = Load();
        }
    }

    /// <summary>
    /// Applies <paramref name="change"/> to what is on disk and saves; false (logged) when the file
    /// can't be written.
    /// </summary>
    public bool UpdateConfig(Action<ApiConfig> change)
    {
        lock (_gate)
        {
            Reload();
            change(Config);
            try
            {
                Save(Config);
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.LogError("Saving the configuration failed", ex);
                return false;
            }
        }
    }

    /// <summary>Forgets the activation: instance, api key and seal.</summary>
    public void ClearInstance() => UpdateConfig(c =>
    {
        c.InstanceId = null;
        c.ApiKey = null;
        c.LicenseSeal = null;
        c.ActivationChangedAtUtc = DateTime.UtcNow;
    });

    private string FilePath => Path.Combine(_directory, ConfigMigration.ConfigFileName);

    private ApiConfig Load()
    {
        ApiConfig config;
        try
        {
            config = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ApiConfig>(File.ReadAllText(FilePath), JsonOptions) ?? new ApiConfig()
                : new ApiConfig();
        }
        catch (Exception ex)
        {
            DebugLogger.LogError("Unreadable configuration " + FilePath, ex);
            config = new ApiConfig();
        }

        if (!string.IsNullOrEmpty(config.ApiKey))
        {
            config.ApiKey = _protector.Unprotect(config.ApiKey);
        }

        // An activation whose seal does not verify here was not made by this machine's activation
        // and does not count as activated.
        if (config.IsInstanceRegistered && !EntitlementService.VerifySeal(config))
        {
            config.InstanceId = null;
            config.ApiKey = null;
            config.LicenseSeal = null;
        }

        return config;
    }

    private void Save(ApiConfig config)
    {
        JsonObject json = JsonSerializer.SerializeToNode(config, JsonOptions)!.AsObject();
        json[nameof(ApiConfig.ApiKey)] = string.IsNullOrEmpty(config.ApiKey) ? config.ApiKey : _protector.Protect(config.ApiKey);

        Directory.CreateDirectory(_directory);
        string temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, json.ToJsonString(JsonOptions));
        File.Move(temporary, FilePath, true);
    }
}
