/*
 * Loads one string catalog per supported culture from embedded JSON at construction, then answers
 * lookups against the active culture. Every culture in Cultures gets a map, even an empty one, so
 * lookups never miss a culture. SetCulture raises Changed only on an actual switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace CyteZo.App.Localization;

/// <summary>
/// Runtime UI-language switch. Catalogs are embedded resources (lang.{code}.json). Lookup on a
/// missing language/key falls back to the key itself. Default culture is "de".
/// </summary>
public sealed class Localizer
{
    /// <summary>Fired after a language switch.</summary>
    public event Action? Changed;

    /// <summary>
    /// These codes drive both Load and IsSupported; a code without a matching lang.{code}.json
    /// resource gets an empty catalog.
    /// </summary>
    public static readonly (string Code, string Label)[] Cultures =
[
        ("de", "Deutsch"), ("fr", "Français"), ("it", "Italiano"), ("en", "English"),
    ];

    public string Culture { get; private set; } = "de";

    /// <summary>
    /// Keys ignore case here, but IsSupported compares with ==, so SetCulture("DE") is rejected.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _maps = new(StringComparer.OrdinalIgnoreCase);

    public Localizer() => Load();

    private void Load()
    {
        var asm = typeof(Localizer).Assembly;
        foreach (var (code, _) in Cultures)
        {
            // Matched by suffix so any resource-name prefix is accepted; the first match wins.
            var resName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("lang." + code + ".json", StringComparison.OrdinalIgnoreCase));
            if (resName == null) { _maps[code] = new(); continue; }
            try
            {
                using var s = asm.GetManifestResourceStream(resName)!;
                // A JSON null yields null, replaced by an empty map.
                _maps[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
            }
            catch { _maps[code] = new(); } // a broken catalog must never block startup
        }
    }

    public static bool IsSupported(string? code) => code != null && Cultures.Any(c => c.Code == code);

    public void SetCulture(string code)
    {
        // Unsupported codes are ignored silently, and re-selecting the current culture fires no
        // Changed.
        if (!IsSupported(code) || Culture == code) return;
        Culture = code;
        Changed?.Invoke();
    }

    /// <summary>Catalog value of key in the current culture; the key itself when missing.</summary>
    public string this[string key] =>
        _maps.TryGetValue(Culture, out var m) && m.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : key;

    public string T(string key) => this[key];
}
