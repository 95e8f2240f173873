using System.Text.Json;

namespace CodeConstellation.Core.Storage;

/// <summary>The app's settings in <c>settings.json</c> of <paramref name="folder"/>.</summary>
public sealed class JsonSettingsStore(string folder) : ISettingsStore
{
    private readonly string _path = Path.Combine(folder, "settings.json");

    /// <summary>The saved settings; the defaults when none are saved or the file cannot be parsed, as no caller catches.</summary>
    public async Task<AppSettings> GetAsync()
    {
        try
        {
            return await JsonFile.ReadAsync<AppSettings>(_path) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    public Task SaveAsync(AppSettings settings) => JsonFile.WriteAsync(_path, settings);
}
