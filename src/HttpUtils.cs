/*
 * Sends HTTP requests through one shared client and turns each outcome into an HttpResponse. Each
 * verb method forwards to ExecuteRequestAsync, which sends any body as JSON, retries on 429 Too
 * Many Requests, and maps transport failures and non-success statuses to error results.
 */
using System.Net;
using System.Net.Http.Json;

namespace GalriVia;

internal static class HttpUtils
{
    /// <summary>
    /// A single client is shared by all calls so connections are reused.
    /// </summary>
    private static readonly HttpClient Client = new();

    private static readonly TimeSpan TooManyRequestsDelay = TimeSpan.FromSeconds(1);

    private static async Task<HttpResponse> ExecuteRequestAsync(
        HttpMethod method,
        string resource,
        object? body)
    {
        // A new message is built for every attempt, because HttpClient will not send the same
        // HttpRequestMessage twice.
        HttpRequestMessage CreateRequest()
        {
            var request = new HttpRequestMessage(method, resource);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }
            return request;
        }

        HttpResponseMessage response;
        
        // A 429 response is retried once a second with no limit on attempts, and any other status
        // leaves the loop.
        while (true)
        {
            try
            {
                var request = CreateRequest();
                response = await Client.SendAsync(request);
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException becomes an error result; other exceptions, such as
                // cancellations, reach the caller.
                return HttpResponse.Error(e.Message);
            }

            if (response.StatusCode != HttpStatusCode.TooManyRequests)
            {
                break;
            }

            await Task.Delay(TooManyRequestsDelay);
        }

        // A failed status returns status 0, with the method, URI, status, reason and body folded
        // into the message, so Create only ever receives successful responses.
        if (!response.IsSuccessStatusCode)
        {
            var request = response.RequestMessage!;
            var content = await response.Content.ReadAsStringAsync();
            return HttpResponse.Error(
                $"HTTP request: {request.Method} {request.RequestUri} failed with status {response.StatusCode} {response.ReasonPhrase} - Response Content: {content}");
        }

        return await HttpResponse.Create(response);
    }

    public static Task<HttpResponse> GetAsync(string resource)
    {
        return ExecuteRequestAsync(HttpMethod.Get, resource, null);
    }

    public static Task<HttpResponse> PutAsync(string resource, object body)
    {
        return ExecuteRequestAsync(HttpMethod.Put, resource, body);
    }

    public static Task<HttpResponse> PostAsync(string resource, object body)
    {
        return ExecuteRequestAsync(HttpMethod.Post, resource, body);
    }

    public static Task<HttpResponse> PatchAsync(string resource, object body)
    {
        return ExecuteRequestAsync(HttpMethod.Patch, resource, body);
    }

    public static Task<HttpResponse> DeleteAsync(string resource)
    {
        return ExecuteRequestAsync(HttpMethod.Delete, resource, null);
    }
}
