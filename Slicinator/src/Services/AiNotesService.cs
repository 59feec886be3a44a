/*
 * Turns recorded narration into per-slide transcripts and notes. It splits a source audio file
 * into per-segment WAV files and sends each one to the speech transcription endpoint of OpenAI or
 * Azure OpenAI. Every public method first rebuilds and checks the provider from recording
 * preferences and the protected credential store. The two providers share one HttpClient and a
 * base class that builds the multipart request, turns non-success replies into exceptions with a
 * short message, and reads the reply text. Results come back as an immutable record, and its empty
 * instance means nothing was produced.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using ScreenRecording.Metadata;

namespace Slicinator.Services;

public sealed class AiNotesService
{
    /// <summary>
    /// Names under which TryCreateProvider looks up each API key in the credential store; they are
    /// public, so code that stores the keys can use the same names.
    /// </summary>
    public const string OpenAiApiKeySecretName = "OpenAI.ApiKey";
    public const string AzureOpenAiApiKeySecretName = "AzureOpenAI.ApiKey";

    private readonly ProtectedCredentialStore _credentialStore;
    private readonly HttpClient _httpClient;
    private readonly WavAudioSegmentExporter _audioSegmentExporter = new();

    public AiNotesService(ProtectedCredentialStore credentialStore, HttpClient? httpClient = null)
    {
        _credentialStore = credentialStore;
        // The default client gets a five-minute timeout, which covers every transcription request
        // because both providers send through this shared client; an injected client keeps its own
        // settings.
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5),
        };
    }

    /// <summary>
    /// Builds a provider only to check the settings and then discards it, so no network call is
    /// made; the secret is read from the store on every call.
    /// </summary>
    public bool IsConfigured(RecordingPreferences preferences)
    {
        return TryCreateProvider(preferences, out _, out _);
    }

    /// <summary>
    /// Sends a real transcription request, so success means the key, endpoint and model were
    /// accepted; incomplete settings throw InvalidOperationException with the setup message, and
    /// provider HTTP errors propagate from EnsureSuccessAsync. The transcribed text is ignored.
    /// </summary>
    public async Task<string> TestProviderAsync(
        RecordingPreferences preferences,
        CancellationToken cancellationToken = default)
    {
        if (!TryCreateProvider(preferences, out IAiNotesProvider provider, out string error))
        {
            throw new InvalidOperationException(error);
        }

        // A new GUID per call keeps concurrent tests from sharing a file name.
        var testAudioPath = Path.Combine(Path.GetTempPath(), "Slicinator", $"ai-test-{Guid.NewGuid():N}.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(testAudioPath)!);
        // 600 ms at the 16 kHz rate used by CreateSilentWav gives 9600 silent frames, a short
        // upload for a cheap probe.
        CreateSilentWav(testAudioPath, TimeSpan.FromMilliseconds(600));
        try
        {
            await provider.TranscribeAsync(testAudioPath, cancellationToken).ConfigureAwait(false);
            return $"{provider.DisplayName} is ready. Provider calls may incur charges on the configured account.";
        }
        finally
        {
            // Runs even when the request fails or is cancelled; a failed delete is ignored.
            TryDelete(testAudioPath);
        }
    }

    /// <summary>
    /// Returns Empty, without throwing, when no provider can be built or the audio file is missing.
    /// Otherwise it transcribes the exported segments one request at a time, in order. A provider
    /// exception or cancellation ends the whole call, and transcripts already collected are lost;
    /// the warnings list is returned as created.
    /// </summary>
    public async Task<AiNotesGenerationResult> GenerateSlideNotesAsync(
        RecordingPreferences preferences,
        string sourceAudioPath,
        IReadOnlyList<Models.VideoSegment> segments,
        string workingDirectory,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!TryCreateProvider(preferences, out IAiNotesProvider provider, out _))
        {
            return AiNotesGenerationResult.Empty;
        }

        if (!File.Exists(sourceAudioPath))
        {
            return AiNotesGenerationResult.Empty;
        }

        var audioPartsDirectory = Path.Combine(workingDirectory, "slide narration");
        // Segment files are written to a "slide narration" subfolder of the working directory;
        // each returned entry carries the slide number used below to find its segment.
        var exportedAudioSegments = _audioSegmentExporter.ExportSegments(sourceAudioPath, segments, audioPartsDirectory, progress);
        var transcripts = new List<ScreenRecordingTranscriptSegment>();
        var notes = new List<ScreenRecordingSlideNote>();
        var warnings = new List<string>();

        foreach (var audioSegment in exportedAudioSegments)
        {
            // Checked between segments so cancellation stops before the next upload; the same
            // token also reaches the HTTP request.
            cancellationToken.ThrowIfCancellationRequested();

            // Slide numbers are 1-based, so slide 1 maps to segments[0]; a number outside the
            // list's range throws.
            var segment = segments[audioSegment.SlideNumber - 1];
            progress?.Report($"Transcribing narration for slide {audioSegment.SlideNumber}");
            var narrationText = await provider.TranscribeAsync(audioSegment.AudioPath, cancellationToken).ConfigureAwait(false);
            // Provider text may contain line breaks and runs of spaces; normalizing first also
            // turns null into an empty string for the blank check below.
            narrationText = NormalizeWhitespace(narrationText);
            transcripts.Add(new ScreenRecordingTranscriptSegment
            {
                SlideNumber = audioSegment.SlideNumber,
                StartMs = (long)Math.Round(segment.Start.TotalMilliseconds),
                EndMs = (long)Math.Round(segment.End.TotalMilliseconds),
                Text = narrationText,
                Provider = provider.ProviderId,
                Model = provider.TranscriptionModel,
            });

            // A slide with no speech still gets a note, with empty text, so each transcribed slide
            // has both a transcript entry and a note.
            if (string.IsNullOrWhiteSpace(narrationText))
            {
                notes.Add(CreateSlideNote(audioSegment.SlideNumber, segment, string.Empty, string.Empty, provider, false));
                continue;
            }

            // The note text and the raw transcript are the same normalized narration, and
            // usedFallback is false here.
            notes.Add(CreateSlideNote(audioSegment.SlideNumber, segment, narrationText, narrationText, provider, false));
        }

        return new AiNotesGenerationResult(transcripts, notes, warnings);
    }

    /// <summary>
    /// Returns false with a user-facing message instead of throwing when settings are incomplete.
    /// Azure checks run in the order key, endpoint, deployment, so only the first missing item is
    /// reported. A blank API version or OpenAI model is not an error; the provider constructors
    /// fill in defaults.
    /// </summary>
    private bool TryCreateProvider(
        RecordingPreferences preferences,
        out IAiNotesProvider provider,
        out string error)
    {
        // Out parameters must be assigned on every path; callers read provider only after a true
        // result.
        provider = null!;
        error = string.Empty;

        switch (preferences.AiNotesProvider)
        {
            case AiNotesProviderKind.None:
                error = "Choose OpenAI or Azure OpenAI before testing AI notes.";
                return false;

            case AiNotesProviderKind.OpenAI:
            {
                var apiKey = _credentialStore.GetSecret(OpenAiApiKeySecretName);
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    error = "Enter an OpenAI API key before using AI notes.";
                    return false;
                }

                provider = new OpenAiNotesProvider(
                    _httpClient,
                    apiKey,
                    preferences.OpenAiTranscriptionModel);
                return true;
            }

            case AiNotesProviderKind.AzureOpenAI:
            {
                var apiKey = _credentialStore.GetSecret(AzureOpenAiApiKeySecretName);
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    error = "Enter an Azure OpenAI API key before using AI notes.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(preferences.AzureOpenAiEndpoint))
                {
                    error = "Enter the Azure OpenAI endpoint before using AI notes.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(preferences.AzureOpenAiTranscriptionDeployment))
                {
                    error = "Enter the Azure OpenAI transcription deployment name.";
                    return false;
                }

                provider = new AzureOpenAiNotesProvider(
                    _httpClient,
                    preferences.AzureOpenAiEndpoint,
                    apiKey,
                    preferences.AzureOpenAiTranscriptionDeployment,
                    preferences.AzureOpenAiApiVersion);
                return true;
            }

            // Covers enum values that have no case above, including undefined numeric values.
            default:
                error = "The selected AI notes provider is not supported.";
                return false;
        }
    }

    /// <summary>
    /// Uses the same millisecond rounding as the transcript entries, so a slide's note and
    /// transcript report identical start and end times.
    /// </summary>
    private static ScreenRecordingSlideNote CreateSlideNote(
        int slideNumber,
        Models.VideoSegment segment,
        string notesText,
        string rawTranscript,
        IAiNotesProvider provider,
        bool usedFallback)
    {
        return new ScreenRecordingSlideNote
        {
            SlideNumber = slideNumber,
            StartMs = (long)Math.Round(segment.Start.TotalMilliseconds),
            EndMs = (long)Math.Round(segment.End.TotalMilliseconds),
            NotesText = notesText,
            RawTranscript = rawTranscript,
            Provider = provider.ProviderId,
            Model = provider.TranscriptionModel,
            UsedTranscriptFallback = usedFallback,
        };
    }

    /// <summary>
    /// Trims the text and collapses each run of whitespace, including tabs and newlines, into one
    /// space; for example "  Hello\n\n  world\t!" becomes "Hello world !". Null or all-whitespace
    /// input gives an empty string.
    /// </summary>
    private static string NormalizeWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var lastWasWhitespace = false;
        foreach (var character in value.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                if (!lastWasWhitespace)
                {
                    builder.Append(' ');
                }

                lastWasWhitespace = true;
                continue;
            }

            builder.Append(character);
            lastWasWhitespace = false;
        }

        return builder.ToString();
    }

    private static void CreateSilentWav(string path, TimeSpan duration)
    {
        const int sampleRate = 16000;
        // At least one frame is written, so a zero duration still yields a valid file; each 16-bit
        // mono frame takes two bytes, and zero bytes are silence.
        var frameCount = Math.Max(1, (int)Math.Round(sampleRate * duration.TotalSeconds));
        using var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, 1));
        var buffer = new byte[frameCount * sizeof(short)];
        writer.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Swallows every exception, so cleanup can never hide the result or the error of the
    /// surrounding call.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private sealed class OpenAiNotesProvider : AiNotesProviderBase
    {
        private readonly string _apiKey;

        public OpenAiNotesProvider(
            HttpClient httpClient,
            string apiKey,
            string transcriptionModel)
            : base(httpClient)
        {
            _apiKey = apiKey;
            // A blank model setting falls back to the preferences default; otherwise surrounding
            // spaces are trimmed before the model is sent.
            TranscriptionModel = string.IsNullOrWhiteSpace(transcriptionModel) ? RecordingPreferences.DefaultOpenAiTranscriptionModel : transcriptionModel.Trim();
        }

        public override string ProviderId => "openai";
        public override string DisplayName => "OpenAI";
        public override string TranscriptionModel { get; }

        public override async Task<string> TranscribeAsync(string audioPath, CancellationToken cancellationToken)
        {
            using var content = CreateTranscriptionContent(audioPath, TranscriptionModel);
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/transcriptions")
            {
                Content = content,
            };
            // OpenAI takes the key as a bearer token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            // The request asks for response_format "text", so the body is usually plain text;
            // TryReadTextResponse also accepts a JSON body.
            return TryReadTextResponse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
    }

    private sealed class AzureOpenAiNotesProvider : AiNotesProviderBase
    {
        private readonly string _endpoint;
        private readonly string _apiKey;
        private readonly string _apiVersion;

        public AzureOpenAiNotesProvider(
            HttpClient httpClient,
            string endpoint,
            string apiKey,
            string transcriptionDeployment,
            string apiVersion)
            : base(httpClient)
        {
            // Trimming trailing slashes keeps the path built in TranscribeAsync from getting a
            // double slash when the setting ends in "/".
            _endpoint = endpoint.Trim().TrimEnd('/');
            _apiKey = apiKey;
            _apiVersion = string.IsNullOrWhiteSpace(apiVersion) ? RecordingPreferences.DefaultAzureOpenAiApiVersion : apiVersion.Trim();
            // The deployment name is reported as the model, so transcript and note records store
            // it in their Model field.
            TranscriptionModel = transcriptionDeployment.Trim();
        }

        public override string ProviderId => "azure-openai";
        public override string DisplayName => "Azure OpenAI";
        public override string TranscriptionModel { get; }

        public override async Task<string> TranscribeAsync(string audioPath, CancellationToken cancellationToken)
        {
            // The deployment name and API version are URL-escaped, but the endpoint is inserted as
            // entered.
            var requestUri = $"{_endpoint}/openai/deployments/{Uri.EscapeDataString(TranscriptionModel)}/audio/transcriptions?api-version={Uri.EscapeDataString(_apiVersion)}";
            using var content = CreateTranscriptionContent(audioPath, TranscriptionModel);
            using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = content,
            };
            // Azure OpenAI takes the key in an "api-key" header instead of a bearer token.
            request.Headers.Add("api-key", _apiKey);

            using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            return TryReadTextResponse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
    }

    private abstract class AiNotesProviderBase : IAiNotesProvider
    {
        protected AiNotesProviderBase(HttpClient httpClient)
        {
            HttpClient = httpClient;
        }

        protected HttpClient HttpClient { get; }
        public abstract string ProviderId { get; }
        public abstract string DisplayName { get; }
        public abstract string TranscriptionModel { get; }

        public abstract Task<string> TranscribeAsync(string audioPath, CancellationToken cancellationToken);

        /// <summary>
        /// On failure, reads the body and throws InvalidOperationException with the provider's
        /// error message, or with the status code when no message can be found, for example "The AI
        /// provider returned HTTP 401."
        /// </summary>
        protected static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var detail = TryExtractErrorMessage(body);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
                ? $"The AI provider returned HTTP {(int)response.StatusCode}."
                : detail);
        }

        /// <summary>
        /// A blank body gives an empty string, and text not starting with "{" is returned trimmed.
        /// A JSON object gives its "text" property, or the whole trimmed body if that property is
        /// missing. A body that starts with "{" but is not valid JSON makes JsonDocument.Parse
        /// throw JsonException.
        /// </summary>
        protected static string TryReadTextResponse(string body)
        {
            var trimmed = body.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return string.Empty;
            }

            if (!trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                return trimmed;
            }

            using var document = JsonDocument.Parse(trimmed);
            return document.RootElement.TryGetProperty("text", out var textElement)
                ? textElement.GetString() ?? string.Empty
                : trimmed;
        }

        /// <summary>
        /// The returned content owns the opened file stream, and disposing it, as the callers'
        /// using statements do, closes the file. A blank model leaves out the "model" field.
        /// </summary>
        protected static MultipartFormDataContent CreateTranscriptionContent(string audioPath, string model)
        {
            var content = new MultipartFormDataContent();
            var file = new StreamContent(File.OpenRead(audioPath));
            file.Headers.ContentType = MediaTypeHeaderValue.Parse("audio/wav");
            content.Add(file, "file", Path.GetFileName(audioPath));
            if (!string.IsNullOrWhiteSpace(model))
            {
                content.Add(new StringContent(model), "model");
            }

            content.Add(new StringContent("text"), "response_format");
            return content;
        }

        /// <summary>
        /// Accepts both { "error": { "message": ... } } and { "error": "..." }. Any other body,
        /// valid JSON or not, is returned raw and cut to 500 characters; a 1200-character HTML page
        /// keeps its first 500.
        /// </summary>
        private static string? TryExtractErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("error", out var errorElement))
                {
                    if (errorElement.ValueKind == JsonValueKind.Object &&
                        errorElement.TryGetProperty("message", out var messageElement))
                    {
                        return messageElement.GetString();
                    }

                    if (errorElement.ValueKind == JsonValueKind.String)
                    {
                        return errorElement.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                // Keep the raw non-JSON body below.
            }

            return body.Length <= 500 ? body : body[..500];
        }
    }

    /// <summary>
    /// Private to the service, so callers see only results and never a provider instance.
    /// </summary>
    private interface IAiNotesProvider
    {
        string ProviderId { get; }
        string DisplayName { get; }
        string TranscriptionModel { get; }

        Task<string> TranscribeAsync(string audioPath, CancellationToken cancellationToken);
    }
}

public sealed record AiNotesGenerationResult(
    IReadOnlyList<ScreenRecordingTranscriptSegment> Transcript,
    IReadOnlyList<ScreenRecordingSlideNote> SlideNotes,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Shared instance backed by zero-length arrays, returned whenever generation cannot start.
    /// </summary>
    public static AiNotesGenerationResult Empty { get; } = new(Array.Empty<ScreenRecordingTranscriptSegment>(), Array.Empty<ScreenRecordingSlideNote>(), Array.Empty<string>());
}
