/*
 * Carries an HTTP call's outcome as a COM-visible object. Create fills it from a received
 * response, and Error makes a failed result with status 0 and an empty body. Callers read the body
 * as UTF-8 text or write its bytes to a file.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace GalriVia;

[ComVisible(true)]
[Guid("27098925-A555-4317-B07F-DD4B33F0D414")]
public class HttpResponse
{
    public int StatusCode { get; }
    public bool IsSuccess { get; }
    public byte[] Content { get; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The bytes are decoded again on every access rather than cached.
    /// </summary>
    public string ContentString => Encoding.UTF8.GetString(Content);

    public HttpResponse(int statusCode, bool isSuccess, byte[] content, string? errorMessage)
    {
        StatusCode = statusCode;
        IsSuccess = isSuccess;
        Content = content;
        ErrorMessage = errorMessage;
    }

    internal static async Task<HttpResponse> Create(HttpResponseMessage response)
    {
        var statusCode = (int)response.StatusCode;
        var content = await response.Content.ReadAsByteArrayAsync();
        // For a successful response this is the reason phrase, such as OK, not an error text.
        var message = response.ReasonPhrase;

        return new HttpResponse(
            statusCode: statusCode,
            isSuccess: response.IsSuccessStatusCode,
            content: content,
            errorMessage: message);
    }

    internal static HttpResponse Error(string message)
    {
        return new HttpResponse(0, false, [], message);
    }

    public void SaveToFile(string path)
    {
        using var fs = File.Create(path);
        fs.Write(Content);
    }
}
