/*
 * Exposes the HTTP helpers to COM callers as blocking methods that return HttpResponse.
 */
using System.Runtime.InteropServices;

namespace GalriVia;

[ComVisible(true)]
[Guid("9D198E38-9905-4D47-90B5-B186F866FE6F")]
public class ObsaViaHttp
{
    public HttpResponse Get(string url)
    {
        // Runs the request on the thread pool and blocks until it finishes; any exception arrives
        // wrapped in an AggregateException.
        return Task.Run(async () => await HttpUtils.GetAsync(url)).Result;
    }

    public HttpResponse Post(string url, object body)
    {
        // The body is passed on to HttpUtils, which sends it as JSON content.
        return Task.Run(async () => await HttpUtils.PostAsync(url, body)).Result;
    }

    public HttpResponse Put(string url, object body)
    {
        return Task.Run(async () => await HttpUtils.PutAsync(url, body)).Result;
    }

    public HttpResponse Patch(string url, object body)
    {
        return Task.Run(async () => await HttpUtils.PatchAsync(url, body)).Result;
    }

    public HttpResponse Delete(string url)
    {
        return Task.Run(async () => await HttpUtils.DeleteAsync(url)).Result;
    }
}
