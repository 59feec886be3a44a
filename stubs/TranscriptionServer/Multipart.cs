// Part of the AI provider stand-in: finds one part of a multipart/form-data body.
using System.Text;

namespace TranscriptionServer;

internal static class Multipart
{
    public static byte[] ReadPart(byte[] body, string contentType, string name)
    {
        var boundaryStart = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (boundaryStart < 0)
        {
            throw new InvalidOperationException("The request is not multipart/form-data.");
        }

        var boundary = Encoding.ASCII.GetBytes("--" + contentType[(boundaryStart + 9)..].Trim('"', ' '));
        var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        var position = IndexOf(body, boundary, 0);
        while (position >= 0)
        {
            var headersStart = position + boundary.Length;
            var dataStart = IndexOf(body, headerEnd, headersStart);
            var next = IndexOf(body, boundary, headersStart);
            if (dataStart < 0 || next < 0)
            {
                break;
            }

            var headers = Encoding.UTF8.GetString(body, headersStart, dataStart - headersStart);
            if (headers.Contains($"name=\"{name}\"", StringComparison.Ordinal) || headers.Contains($"name={name};", StringComparison.Ordinal))
            {
                // The part's data ends with the CRLF that comes before the next boundary.
                dataStart += headerEnd.Length;
                return body[dataStart..(next - 2)];
            }

            position = next;
        }

        throw new InvalidOperationException($"The request has no '{name}' part.");
    }

    private static int IndexOf(byte[] data, byte[] pattern, int start)
    {
        return data.AsSpan(start).IndexOf(pattern) is var found and >= 0 ? start + found : -1;
    }
}
