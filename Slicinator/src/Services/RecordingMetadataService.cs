/*
 * Reads and writes per-video metadata: recorded interactions, audio details, transcript and slide
 * notes. ScreenRecordingMetadataStore is the main store, and a JSON sidecar file next to the video
 * is only read as a fallback. Saving turns each RecordedInteraction into an envelope event, and
 * loading turns events back into interactions. Screen coordinates and the display label travel in
 * each event's properties so they survive this round trip. Each save writes with overwrite and
 * then deletes the sidecar, and the load methods return empty results instead of throwing.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenRecording.Metadata;
using Slicinator.Models;

namespace Slicinator.Services;

public sealed class RecordingMetadataService
{
    /// <summary>
    /// Shape of the sidecar JSON: a single Interactions list, read with SerializerOptions.
    /// </summary>
    private sealed record RecordingMetadata(IReadOnlyList<RecordedInteraction> Interactions);

    /// <summary>
    /// JsonStringEnumConverter lets enum values be read from their names as strings; WriteIndented
    /// only affects serialization.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One store instance is kept for the life of the service; every read and write goes through
    /// it, keyed by the video path.
    /// </summary>
    private readonly ScreenRecordingMetadataStore _metadataStore = new();

    /// <summary>
    /// The envelope is preferred. Without one, interactions come from LoadInteractions, which may
    /// find the sidecar, and the audio path, transcript and slide notes are empty. Any exception
    /// gives an all-empty result.
    /// </summary>
    public RecordingMetadataDetails LoadDetails(string videoPath)
    {
        try
        {
            var envelope = _metadataStore.Read(videoPath);
            return envelope is null
                ? new RecordingMetadataDetails(LoadInteractions(videoPath), null, Array.Empty<ScreenRecordingTranscriptSegment>(), Array.Empty<ScreenRecordingSlideNote>())
                : FromEnvelope(videoPath, envelope);
        }
        catch
        {
            return new RecordingMetadataDetails(Array.Empty<RecordedInteraction>(), null, Array.Empty<ScreenRecordingTranscriptSegment>(), Array.Empty<ScreenRecordingSlideNote>());
        }
    }

    /// <summary>
    /// Sources are tried in order: store envelope, then sidecar, then empty. Envelope interactions
    /// come back sorted by time through FromEnvelope, while sidecar ones keep file order. A null
    /// deserialize result, a null Interactions list or any exception all give an empty list.
    /// </summary>
    public IReadOnlyList<RecordedInteraction> LoadInteractions(string videoPath)
    {
        try
        {
            var envelope = _metadataStore.Read(videoPath);
            if (envelope is not null)
            {
                return FromEnvelope(videoPath, envelope).Interactions;
            }

            var path = GetSidecarPath(videoPath);
            if (!File.Exists(path))
            {
                return Array.Empty<RecordedInteraction>();
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<RecordingMetadata>(json, SerializerOptions)?.Interactions
                ?? Array.Empty<RecordedInteraction>();
        }
        catch
        {
            return Array.Empty<RecordedInteraction>();
        }
    }

    /// <summary>
    /// The envelope written here carries only events, with zero width, height and frame rate, no
    /// start time, no audio, and no transcript or slide notes of its own. The sidecar is deleted
    /// only after Write returns, so a failed write leaves it in place.
    /// </summary>
    public void Save(string videoPath, IReadOnlyList<RecordedInteraction> interactions)
    {
        var envelope = ToEnvelope(videoPath, interactions, 0, 0, 0, null, null);
        _metadataStore.Write(videoPath, envelope, overwrite: true);
        DeleteSidecarIfPresent(videoPath);
    }

    /// <summary>
    /// Same flow as Save, but keeps the recording's size, frame rate, start time and audio. The
    /// sidecar is deleted only after the awaited write completes.
    /// </summary>
    public async Task SaveAsync(RecordingResult recording, CancellationToken cancellationToken = default)
    {
        var envelope = ToEnvelope(
            recording.VideoPath,
            recording.Interactions,
            recording.Width,
            recording.Height,
            recording.FrameRate,
            recording.RecordingStartedUtc,
            recording.Audio);
        await _metadataStore.WriteAsync(recording.VideoPath, envelope, overwrite: true, cancellationToken).ConfigureAwait(false);
        DeleteSidecarIfPresent(recording.VideoPath);
    }

    public async Task SaveAiNotesAsync(
        string videoPath,
        IReadOnlyList<ScreenRecordingTranscriptSegment> transcript,
        IReadOnlyList<ScreenRecordingSlideNote> slideNotes,
        CancellationToken cancellationToken = default)
    {
        ScreenRecordingMetadataEnvelope envelope;
        try
        {
            // A missing envelope, or one that is not valid JSON, is replaced by one with no events
            // and zero size and rate. Any other failed read (a locked file, an IO error, a
            // cancelled token) is passed on, so the recorded events are not written over.
            envelope = await _metadataStore.ReadAsync(videoPath, cancellationToken).ConfigureAwait(false)
                       ?? ToEnvelope(videoPath, Array.Empty<RecordedInteraction>(), 0, 0, 0, null, null);
        }
        catch (ScreenRecordingMetadataException exception) when (exception.InnerException is JsonException)
        {
            envelope = ToEnvelope(videoPath, Array.Empty<RecordedInteraction>(), 0, 0, 0, null, null);
        }

        // Only transcript and slide notes change. Events, recording info, audio and CreatedUtc
        // from the read envelope are carried over.
        envelope = envelope with
        {
            Transcript = transcript,
            SlideNotes = slideNotes
        };

        await _metadataStore.WriteAsync(videoPath, envelope, overwrite: true, cancellationToken).ConfigureAwait(false);
        DeleteSidecarIfPresent(videoPath);
    }

    /// <summary>
    /// For C:\rec\demo.mp4 this gives C:\rec\demo.slicinator.json. A path with no directory part
    /// gives just the new file name.
    /// </summary>
    private static string GetSidecarPath(string videoPath)
    {
        var directory = Path.GetDirectoryName(videoPath) ?? string.Empty;
        var fileName = Path.GetFileNameWithoutExtension(videoPath) + ".slicinator.json";
        return Path.Combine(directory, fileName);
    }

    /// <summary>
    /// CreatedUtc is the moment of this call, not of the recording. AppVersion is null when the
    /// assembly has no version. The stored file name drops the directory.
    /// </summary>
    private static ScreenRecordingMetadataEnvelope ToEnvelope(
        string videoPath,
        IReadOnlyList<RecordedInteraction> interactions,
        int width,
        int height,
        double frameRate,
        DateTimeOffset? recordingStartedUtc,
        RecordingAudioResult? audio)
    {
        return new ScreenRecordingMetadataEnvelope
        {
            CreatedUtc = DateTimeOffset.UtcNow,
            Recording = new ScreenRecordingMetadata
            {
                Width = width,
                Height = height,
                FrameRate = frameRate,
                CoordinateSpace = "encoded-video-frame",
                RecordingStartedUtc = recordingStartedUtc,
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                Properties = new Dictionary<string, string>
                {
                    ["sourceApp"] = "Slicinator",
                    ["fileName"] = Path.GetFileName(videoPath)
                }
            },
            Audio = ToMetadataAudio(audio),
            Events = interactions.Select(ToMetadataEvent).ToArray()
        };
    }

    /// <summary>
    /// Only the audio file's name is kept, with Format fixed to "wav". FromEnvelope later resolves
    /// that name against the video's directory.
    /// </summary>
    private static ScreenRecordingAudioMetadata? ToMetadataAudio(RecordingAudioResult? audio)
    {
        if (audio is null)
        {
            return null;
        }

        return new ScreenRecordingAudioMetadata
        {
            FileName = Path.GetFileName(audio.AudioPath),
            Format = "wav",
            SampleRate = audio.SampleRate,
            Channels = audio.Channels,
            DurationMs = audio.DurationMs,
            RecordingStartedUtc = audio.RecordingStartedUtc
        };
    }

    /// <summary>
    /// Time is rounded with Math.Round's default banker's rounding: 1234.6 ms becomes 1235, and
    /// 1234.5 ms becomes 1234.
    /// </summary>
    private static ScreenRecordingEvent ToMetadataEvent(RecordedInteraction interaction)
    {
        return new ScreenRecordingEvent
        {
            Type = interaction.Type,
            TimeMs = (long)Math.Round(interaction.Time.TotalMilliseconds),
            X = interaction.X,
            Y = interaction.Y,
            Button = interaction.Button,
            ClickCount = interaction.ClickCount,
            Keys = interaction.Keys,
            Properties = MergeProperties(interaction)
        };
    }

    /// <summary>
    /// Copies the interaction's properties so the source dictionary is not changed. screenX and
    /// screenY are added unless both are zero; for example, ScreenX 0 and ScreenY 15 writes "0" and
    /// "15". kind is always set, replacing any existing entry.
    /// </summary>
    private static Dictionary<string, string> MergeProperties(RecordedInteraction interaction)
    {
        Dictionary<string, string>? properties = null;

        if (interaction.Properties is not null)
        {
            properties = new Dictionary<string, string>(interaction.Properties);
        }

        if (interaction.ScreenX != 0 || interaction.ScreenY != 0)
        {
            properties ??= new Dictionary<string, string>();
            properties["screenX"] = interaction.ScreenX.ToString();
            properties["screenY"] = interaction.ScreenY.ToString();
        }

        properties ??= new Dictionary<string, string>();
        properties["kind"] = interaction.Kind;
        return properties;
    }

    /// <summary>
    /// OrderBy is stable, so events with equal times keep their stored order. The audio path is set
    /// only when the named file exists beside the video; otherwise it is null.
    /// </summary>
    private static RecordingMetadataDetails FromEnvelope(string videoPath, ScreenRecordingMetadataEnvelope envelope)
    {
        var interactions = envelope.Events.Select(FromMetadataEvent).OrderBy(interaction => interaction.Time).ToArray();

        string? audioPath = null;
        if (!string.IsNullOrWhiteSpace(envelope.Audio?.FileName))
        {
            var candidate = Path.Combine(Path.GetDirectoryName(videoPath) ?? string.Empty, envelope.Audio.FileName);
            audioPath = File.Exists(candidate) ? candidate : null;
        }

        return new RecordingMetadataDetails(
            interactions,
            audioPath,
            envelope.Transcript,
            envelope.SlideNotes);
    }

    /// <summary>
    /// A stored kind wins over FormatKind. Screen coordinates come from screenX and screenY when
    /// they parse. Otherwise X and Y are rounded with banker's rounding (10.5 gives 10, 11.5 gives
    /// 12), and a missing X or Y counts as 0. Since MergeProperties skips a 0,0 pair, such events
    /// always take this fallback.
    /// </summary>
    internal static RecordedInteraction FromMetadataEvent(ScreenRecordingEvent metadataEvent)
    {
        var properties = metadataEvent.Properties;
        var kind = GetProperty(properties, "kind") ?? FormatKind(metadataEvent);
        var x = ParseIntProperty(properties, "screenX") ?? (int)Math.Round(metadataEvent.X ?? 0);
        var y = ParseIntProperty(properties, "screenY") ?? (int)Math.Round(metadataEvent.Y ?? 0);

        return new RecordedInteraction(TimeSpan.FromMilliseconds(metadataEvent.TimeMs), kind, x, y)
        {
            Type = metadataEvent.Type,
            X = metadataEvent.X,
            Y = metadataEvent.Y,
            Button = metadataEvent.Button,
            ClickCount = metadataEvent.ClickCount,
            Keys = metadataEvent.Keys,
            Properties = properties
        };
    }

    /// <summary>
    /// Builds a label when no kind was stored. For example, "mouse.down" with button "right" gives
    /// "Right click down", and "keyboard.keyUp" with keys [Ctrl, S] gives "S up", using only the
    /// last key. Unknown types are returned unchanged.
    /// </summary>
    private static string FormatKind(ScreenRecordingEvent metadataEvent)
    {
        return metadataEvent.Type switch
        {
            "mouse.move" => "Mouse move",
            "mouse.down" => FormatButton(metadataEvent.Button) + " down",
            "mouse.up" => FormatButton(metadataEvent.Button) + " up",
            "mouse.click" => FormatButton(metadataEvent.Button) ?? string.Empty,
            "mouse.doubleClick" => FormatButton(metadataEvent.Button) + " double-click",
            "mouse.wheel" => "Mouse wheel",
            "keyboard.shortcut" => metadataEvent.Keys is { Count: > 0 }
                ? "Shortcut " + string.Join("+", metadataEvent.Keys)
                : "Keyboard shortcut",
            "keyboard.keyDown" => metadataEvent.Keys is { Count: > 0 }
                ? metadataEvent.Keys[^1] + " down"
                : "Key down",
            "keyboard.keyUp" => metadataEvent.Keys is { Count: > 0 }
                ? metadataEvent.Keys[^1] + " up"
                : "Key up",
            _ => metadataEvent.Type
        };
    }

    /// <summary>
    /// Any other button name, including null, gives "Mouse click".
    /// </summary>
    private static string FormatButton(string? button)
    {
        return button switch
        {
            "left" => "Left click",
            "right" => "Right click",
            "middle" => "Middle click",
            _ => "Mouse click"
        };
    }

    /// <summary>
    /// A null dictionary or a missing key gives null.
    /// </summary>
    private static string GetProperty(IReadOnlyDictionary<string, string> properties, string name)
    {
        return properties is not null && properties.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Missing, null or non-integer text gives null, so FromMetadataEvent falls back to X and Y.
    /// </summary>
    private static int? ParseIntProperty(IReadOnlyDictionary<string, string> properties, string name)
    {
        return int.TryParse(GetProperty(properties, name), out var value)
            ? value
            : null;
    }

    /// <summary>
    /// An exception from File.Delete reaches the caller after the store has already been written.
    /// </summary>
    private static void DeleteSidecarIfPresent(string videoPath)
    {
        var path = GetSidecarPath(videoPath);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
