using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Tests;

public sealed class RecordingPreferencesServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Read before the constructor changes it, so Dispose can put back even an unset value, since
    /// setting null removes the variable.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public RecordingPreferencesServiceTests()
    {
        // The service reads the app-data folder, which on Linux follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder.Path);
    }

    public void Dispose()
    {
        // Environment variables are process-wide, so the redirect must not outlive this test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        _folder.Dispose();
    }

    [Fact]
    public void OlderFileGetsDefaultsAndRetiredValuesAreMoved()
    {
        var service = new RecordingPreferencesService();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Slicinator", "recording-preferences.json");
        // Stops the test before it writes anywhere but the temporary folder.
        Assert.StartsWith(_folder.Path, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Most fields are missing; "Corporate" is expected to load as Custom and provider 7 as
        // None.
        File.WriteAllText(path, """{ "CaptureCursor": false, "ExportTheme": "Corporate", "AiNotesProvider": 7 }""");

        var preferences = service.Load();

        Assert.False(preferences.CaptureCursor);
        // Missing fields take their defaults rather than false.
        Assert.True(preferences.EnableCountdown);
        Assert.True(preferences.AutoplayOnSlideEnter);
        Assert.Equal(RecordingPreferences.DefaultCustomBackgroundColor, preferences.CustomBackgroundColor);
        Assert.Equal(ExportSlideTheme.Custom, preferences.ExportTheme);
        Assert.Equal(AiNotesProviderKind.None, preferences.AiNotesProvider);

        service.Save(preferences with { EnableCountdown = false });
        Assert.False(service.Load().EnableCountdown);
    }
}
