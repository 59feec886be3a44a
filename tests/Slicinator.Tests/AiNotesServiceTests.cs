using System.Net;
using Slicinator.Models;
using Slicinator.Services;

namespace Slicinator.Tests;

/// <summary>
/// Every request goes to a handler that records it and answers with one fixed status and body, so
/// no network is used.
/// </summary>
public sealed class AiNotesServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly List<HttpRequestMessage> _requests = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The deployment name holds a space so the URL test can check it is percent-encoded; the API
    /// version goes into the query string.
    /// </summary>
    private static RecordingPreferences Azure => RecordingPreferences.Default with
    {
        AiNotesProvider = AiNotesProviderKind.AzureOpenAI,
        AzureOpenAiEndpoint = "http://127.0.0.1:5599/",
        AzureOpenAiTranscriptionDeployment = "whisper one",
        AzureOpenAiApiVersion = "2024-10-21"
    };

    [Fact]
    public async Task NotesFollowTheExportedPartsWithTheirOwnSegmentsTimes()
    {
        // The reply has padding and a blank line, and every note is expected as "Open the menu",
        // so runs of whitespace become single spaces and the ends are trimmed.
        var service = CreateService(HttpStatusCode.OK, "  Open the\n\n  menu  ");
        // The audio lasts 3 s but the third segment starts at 4 s; only slides 1 and 2 and two
        // requests are expected, so a segment past the end of the audio gives no note and no
        // upload.
        var audio = TestWav.Write(_folder.File("narration.wav"), TimeSpan.FromSeconds(3));
        var segments = new[]
        {
            new VideoSegment(TimeSpan.Zero, TimeSpan.FromSeconds(1)),
            new VideoSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2.5)),
            new VideoSegment(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(6))
        };
        var preferences = RecordingPreferences.Default with { AiNotesProvider = AiNotesProviderKind.OpenAI, OpenAiTranscriptionModel = "whisper-1" };

        var result = await service.GenerateSlideNotesAsync(preferences, audio, segments, _folder.Path);

        Assert.Equal(new[] { 1, 2 }, result.Transcript.Select(t => t.SlideNumber));
        Assert.Equal(new[] { 1, 2 }, result.SlideNotes.Select(n => n.SlideNumber));
        // The second segment keeps its own times, 1000 to 2500 ms, in both the note and the
        // transcript.
        Assert.Equal((1000L, 2500L), (result.SlideNotes[1].StartMs, result.SlideNotes[1].EndMs));
        Assert.Equal((1000L, 2500L), (result.Transcript[1].StartMs, result.Transcript[1].EndMs));
        Assert.All(result.SlideNotes, note => Assert.Equal("Open the menu", note.NotesText));
        Assert.All(result.Transcript, t => Assert.Equal(("openai", "whisper-1"), (t.Provider, t.Model)));
        Assert.Equal(2, _requests.Count);
    }

    [Fact]
    public async Task TestProviderReportsMissingSetupAndTheProvidersOwnError()
    {
        var none = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CreateService(HttpStatusCode.OK, "").TestProviderAsync(RecordingPreferences.Default));
        Assert.Equal("Choose OpenAI or Azure OpenAI before testing AI notes.", none.Message);

        // A 401 reply surfaces the provider's error.message text as the exception message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CreateService(HttpStatusCode.Unauthorized, """{"error":{"message":"bad key"}}""").TestProviderAsync(Azure));
        Assert.Equal("bad key", refused.Message);
    }

    [Fact]
    public async Task AzureRequestGoesToTheDeploymentWithTheApiKeyHeader()
    {
        var message = await CreateService(HttpStatusCode.OK, "ok").TestProviderAsync(Azure);

        var request = _requests.Single();
        Assert.StartsWith("Azure OpenAI is ready.", message);
        // OriginalString is compared so the URL is checked exactly as sent, with the space encoded
        // as %20.
        Assert.Equal("http://127.0.0.1:5599/openai/deployments/whisper%20one/audio/transcriptions?api-version=2024-10-21", request.RequestUri!.OriginalString);
        Assert.Equal("test-key", request.Headers.GetValues("api-key").Single());
    }

    [Fact]
    public void AzureIsConfiguredOnlyWithEveryField()
    {
        var service = CreateService(HttpStatusCode.OK, "");
        Assert.False(service.IsConfigured(Azure with { AzureOpenAiEndpoint = "" }));
        Assert.True(service.IsConfigured(Azure));
    }

    private AiNotesService CreateService(HttpStatusCode status, string body)
    {
        var handler = new ReplyingHandler(_requests, status, body);
        // Each service gets its own HttpClient, but all of them share the request list of this
        // test instance.
        return new AiNotesService(new FixedKeyStore(_folder.Path), new HttpClient(handler));
    }

    /// <summary>
    /// DPAPI does not exist on Linux, so the key comes from here.
    /// </summary>
    private sealed class FixedKeyStore(string directory) : ProtectedCredentialStore(directory)
    {
        /// <summary>
        /// Every secret name gives the same key, which the Azure test then expects in the api-key
        /// header.
        /// </summary>
        public override string? GetSecret(string name) => "test-key";
    }

    private sealed class ReplyingHandler(List<HttpRequestMessage> requests, HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The upload is read before the service disposes it.
            var upload = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            // An empty upload fails the test here, so each request must carry audio.
            Assert.NotEmpty(upload);
            requests.Add(request);
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }
}
