using System.Text.Json;

namespace ScreenRecording.Metadata;

/// <summary>
/// Reads and writes a video's metadata envelope as indented JSON in a file beside the video.
/// Every failure surfaces as ScreenRecordingMetadataException, with the cause kept as
/// InnerException, so callers handle one exception type.
/// </summary>
public sealed class ScreenRecordingMetadataStore
{
    private const string MetadataSuffix = ".metadata.json";

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>
    /// The video's full file name plus ".metadata.json", so "demo.mp4" and "demo.mov" keep
    /// separate files.
    /// </summary>
    public static string GetMetadataPath(string videoPath)
    {
        return Path.GetFullPath(videoPath) + MetadataSuffix;
    }

    /// <summary>
    /// Null when the video has no metadata file.
    /// </summary>
    public ScreenRecordingMetadataEnvelope? Read(string videoPath)
    {
        var path = GetMetadataPath(videoPath);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return Validate(JsonSerializer.Deserialize<ScreenRecordingMetadataEnvelope>(File.ReadAllText(path), SerializerOptions), path);
        }
        catch (Exception exception) when (exception is not ScreenRecordingMetadataException)
        {
            throw new ScreenRecordingMetadataException($"Could not read metadata file '{path}'.", exception);
        }
    }

    public async Task<ScreenRecordingMetadataEnvelope?> ReadAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        var path = GetMetadataPath(videoPath);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var envelope = await JsonSerializer.DeserializeAsync<ScreenRecordingMetadataEnvelope>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false);
            return Validate(envelope, path);
        }
        catch (Exception exception) when (exception is not (ScreenRecordingMetadataException or OperationCanceledException))
        {
            throw new ScreenRecordingMetadataException($"Could not read metadata file '{path}'.", exception);
        }
    }

    public void Write(string videoPath, ScreenRecordingMetadataEnvelope envelope, bool overwrite)
    {
        var path = PrepareWrite(videoPath, overwrite);
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(envelope, SerializerOptions));
        }
        catch (Exception exception)
        {
            throw new ScreenRecordingMetadataException($"Could not write metadata file '{path}'.", exception);
        }
    }

    public async Task WriteAsync(string videoPath, ScreenRecordingMetadataEnvelope envelope, bool overwrite, CancellationToken cancellationToken = default)
    {
        var path = PrepareWrite(videoPath, overwrite);
        try
        {
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, envelope, SerializerOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ScreenRecordingMetadataException($"Could not write metadata file '{path}'.", exception);
        }
    }

    private static string PrepareWrite(string videoPath, bool overwrite)
    {
        var path = GetMetadataPath(videoPath);
        if (!overwrite && File.Exists(path))
        {
            throw new ScreenRecordingMetadataException($"Metadata file '{path}' already exists.");
        }

        return path;
    }

    /// <summary>
    /// A file of another schema is refused rather than read as if it were this one.
    /// </summary>
    private static ScreenRecordingMetadataEnvelope Validate(ScreenRecordingMetadataEnvelope? envelope, string path)
    {
        var expectedSchema = new ScreenRecordingMetadataEnvelope().Schema;
        if (envelope is null || envelope.Schema != expectedSchema)
        {
            throw new ScreenRecordingMetadataException($"Metadata file '{path}' is not a {expectedSchema} document.");
        }

        return envelope;
    }
}
