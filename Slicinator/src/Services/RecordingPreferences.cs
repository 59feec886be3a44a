/*
 * Stores the user's recording settings as indented JSON in a per-user application-data folder and
 * reads them back. Load deserializes the file, then repairs it: settings absent from the text get
 * their defaults, undefined enum values are replaced, and blank model and deployment strings are
 * filled in. The record also supplies the built-in defaults and turns its capture-related subset
 * into the options passed to the screen recorder.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenRecording;
using Slicinator.Models;

namespace Slicinator.Services;

public sealed class RecordingPreferencesService
{
    /// <summary>
    /// Fixed location under the roaming application-data folder; Load and Save both use only this
    /// path.
    /// </summary>
    private readonly string _preferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Slicinator",
        "recording-preferences.json");

    /// <summary>
    /// Never throws: a missing file or any read or parse failure yields
    /// RecordingPreferences.Default.
    /// </summary>
    public RecordingPreferences Load()
    {
        try
        {
            if (!File.Exists(_preferencesPath))
            {
                return RecordingPreferences.Default;
            }

            var json = File.ReadAllText(_preferencesPath);
            var preferences = JsonSerializer.Deserialize<RecordingPreferences>(json, SerializerOptions) ?? RecordingPreferences.Default;
            // The raw JSON text is searched for the property name, because a bool left out of the
            // file would deserialize as false; when the name appears nowhere, the setting is
            // forced to true instead.
            if (!json.Contains("EnableCountdown", StringComparison.OrdinalIgnoreCase))
            {
                preferences = preferences with { EnableCountdown = true };
            }

            if (!json.Contains("AutoplayOnSlideEnter", StringComparison.OrdinalIgnoreCase))
            {
                preferences = preferences with { AutoplayOnSlideEnter = true };
            }

            if (!json.Contains("CustomBackgroundColor", StringComparison.OrdinalIgnoreCase))
            {
                preferences = preferences with
                {
                    CustomBackgroundColor = RecordingPreferences.DefaultCustomBackgroundColor
                };
            }

            // Also covers numeric enum values that parse but are not defined, such as 99, which
            // fall back to AnimatedGif.
            if (!json.Contains("ExportMediaFormat", StringComparison.OrdinalIgnoreCase)
                || !Enum.IsDefined(preferences.ExportMediaFormat))
            {
                preferences = preferences with { ExportMediaFormat = ExportMediaFormat.AnimatedGif };
            }

            // A stored Corporate theme is always loaded as Custom, so callers never see Corporate
            // from this method.
            if (preferences.ExportTheme == ExportSlideTheme.Corporate)
            {
                preferences = preferences with { ExportTheme = ExportSlideTheme.Custom };
            }

            // The string-enum converter still accepts integers, so an out-of-range number is reset
            // to None here.
            if (!Enum.IsDefined(preferences.AiNotesProvider))
            {
                preferences = preferences with { AiNotesProvider = AiNotesProviderKind.None };
            }

            // Whitespace-only model names and API versions become the defaults, while null Azure
            // endpoint and deployment names become empty strings, so these string members are
            // never null after Load.
            return preferences with
            {
                OpenAiTranscriptionModel = string.IsNullOrWhiteSpace(preferences.OpenAiTranscriptionModel)
                    ? RecordingPreferences.DefaultOpenAiTranscriptionModel
                    : preferences.OpenAiTranscriptionModel,
                OpenAiNotesModel = string.IsNullOrWhiteSpace(preferences.OpenAiNotesModel)
                    ? RecordingPreferences.DefaultOpenAiNotesModel
                    : preferences.OpenAiNotesModel,
                AzureOpenAiEndpoint = preferences.AzureOpenAiEndpoint ?? string.Empty,
                AzureOpenAiTranscriptionDeployment = preferences.AzureOpenAiTranscriptionDeployment ?? string.Empty,
                AzureOpenAiNotesDeployment = preferences.AzureOpenAiNotesDeployment ?? string.Empty,
                AzureOpenAiApiVersion = string.IsNullOrWhiteSpace(preferences.AzureOpenAiApiVersion)
                    ? RecordingPreferences.DefaultAzureOpenAiApiVersion
                    : preferences.AzureOpenAiApiVersion
            };
        }
        catch
        {
            // Covers I/O errors and malformed JSON alike.
            return RecordingPreferences.Default;
        }
    }

    public void Save(RecordingPreferences preferences)
    {
        // Creates the folder on first save; unlike Load, any write failure reaches the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_preferencesPath)!);
        var json = JsonSerializer.Serialize(preferences, SerializerOptions);
        File.WriteAllText(_preferencesPath, json);
    }

    /// <summary>
    /// Enums are written as their names and read back from names or numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}

public sealed record RecordingPreferences(
    bool CaptureCursor,
    CursorCaptureSize CursorSize,
    bool ShowClickFlash,
    bool EnableCountdown,
    ExportSlideTheme ExportTheme,
    string CustomBackgroundColor,
    ExportMediaFormat ExportMediaFormat,
    bool AutoplayOnSlideEnter,
    bool ShowDoneIndicator,
    RecordingInputMode InputMode,
    string? DisplayName,
    string? WindowDisplayName,
    RectanglePreference? CustomRegion,
    bool RecordMicrophoneAudio,
    int MicrophoneDeviceNumber,
    string? MicrophoneDeviceName,
    AiNotesProviderKind AiNotesProvider,
    string OpenAiTranscriptionModel,
    string OpenAiNotesModel,
    string AzureOpenAiEndpoint,
    string AzureOpenAiTranscriptionDeployment,
    string AzureOpenAiNotesDeployment,
    string AzureOpenAiApiVersion)
{
    public const string DefaultCustomBackgroundColor = "#2563EB";
    public const string DefaultOpenAiTranscriptionModel = "gpt-4o-mini-transcribe";
    public const string DefaultOpenAiNotesModel = "gpt-4o-mini";
    public const string DefaultAzureOpenAiApiVersion = "2024-10-21";

    /// <summary>
    /// Arguments follow the record's parameter order, so adding or moving a parameter means editing
    /// this list to match.
    /// </summary>
    public static RecordingPreferences Default { get; } = new(
        true,
        CursorCaptureSize.Normal,
        false,
        true,
        ExportSlideTheme.Dark,
        DefaultCustomBackgroundColor,
        ExportMediaFormat.AnimatedGif,
        true,
        false,
        RecordingInputMode.Display,
        null,
        null,
        null,
        false,
        0,
        null,
        AiNotesProviderKind.None,
        DefaultOpenAiTranscriptionModel,
        DefaultOpenAiNotesModel,
        string.Empty,
        string.Empty,
        string.Empty,
        DefaultAzureOpenAiApiVersion);

    public ScreenRecordingOptions ToScreenRecordingOptions()
    {
        // Click flash is enabled only while the cursor is captured: CaptureCursor false with
        // ShowClickFlash true passes false.
        return new ScreenRecordingOptions(
            CaptureCursor,
            CursorSize,
            CaptureCursor && ShowClickFlash,
            RecordMicrophoneAudio,
            MicrophoneDeviceNumber);
    }
}
