// Stand-in for the AI transcription provider (OpenAI or Azure OpenAI), which cannot be reached
// from these machines. It answers the two request shapes the app sends with plain text computed
// from the uploaded WAV: its length and whether it holds any sound.
// Usage: dotnet run --project stubs/TranscriptionServer -- PORT API_KEY
using System.Net;
using System.Text;
using TranscriptionServer;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: TranscriptionServer PORT API_KEY");
    return 2;
}

var apiKey = args[1];
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Transcription stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        Handle(context.Request, context.Response, apiKey);
    }
    catch (Exception exception)
    {
        Reply(context.Response, 400, "application/json", ErrorJson(exception.Message));
    }
}

static void Handle(HttpListenerRequest request, HttpListenerResponse response, string apiKey)
{
    var path = request.Url?.AbsolutePath ?? string.Empty;
    var isOpenAi = path == "/v1/audio/transcriptions";
    var isAzure = path.StartsWith("/openai/deployments/", StringComparison.Ordinal)
                  && path.EndsWith("/audio/transcriptions", StringComparison.Ordinal)
                  && !string.IsNullOrEmpty(request.QueryString["api-version"]);
    if (request.HttpMethod != "POST" || !(isOpenAi || isAzure))
    {
        Reply(response, 404, "application/json", ErrorJson("Unknown route."));
        return;
    }

    var givenKey = isOpenAi
        ? (request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty, StringComparison.Ordinal)
        : request.Headers["api-key"];
    if (givenKey != apiKey)
    {
        Reply(response, 401, "application/json", ErrorJson("Incorrect API key provided."));
        return;
    }

    using var body = new MemoryStream();
    request.InputStream.CopyTo(body);
    var wav = Multipart.ReadPart(body.ToArray(), request.ContentType ?? string.Empty, "file");
    Reply(response, 200, "text/plain", WavSummary.Describe(wav));
}

static string ErrorJson(string message)
{
    return "{\"error\":{\"message\":\"" + message.Replace("\"", "'") + "\"}}";
}

static void Reply(HttpListenerResponse response, int status, string contentType, string text)
{
    var bytes = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status;
    response.ContentType = contentType + "; charset=utf-8";
    response.OutputStream.Write(bytes);
    response.Close();
}
