using System.IO;
using System.Text.Json;
using Talvinia.AvoidMepClash.Workflow.Models;

namespace Talvinia.AvoidMepClash.Workflow.Core;

/// <summary>
/// Keeps the reroute settings in one JSON file under the user's application data.
/// </summary>
public static class SettingsService
{
    internal static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Talvinia", "AvoidMepClash", "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing file gives the defaults quietly; an unreadable or invalid one gives the defaults
    /// and a warning saying why.
    /// </summary>
    public static (RerouteSettings Settings, string? Warning) Load()
    {
        if (!File.Exists(FilePath))
            return (new RerouteSettings(), null);
        try
        {
            var settings = JsonSerializer.Deserialize<RerouteSettings>(File.ReadAllText(FilePath), Options)
                ?? throw new InvalidDataException("The settings file is empty.");
            settings.Validate();
            return (settings, null);
        }
        catch (Exception ex)
        {
            return (new RerouteSettings(), $"Saved settings could not be read, so defaults are shown. {ex.Message}");
        }
    }

    public static void Save(RerouteSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
