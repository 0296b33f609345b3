/*
 * Acts as a command-line client for ObsaViaHttp. The first argument picks the verb and the second
 * is the URL. POST, PUT and PATCH parse the third argument as a JSON body, while "save" does a GET
 * and writes the content to the file named by the third argument. The status, success flag, error
 * message and body text are then printed.
 */
using System.Text.Json;

namespace GalriVia;

/// <summary>
/// Stands in for a COM client on machines without COM: creates ObsaViaHttp and calls it.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var http = new ObsaViaHttp();
        var url = args[1];
        // Only the body verbs read args[2]. For "save", args[2] is the file path, used after the
        // request.
        var response = args[0] switch
        {
            "get" or "save" => http.Get(url),
            "delete" => http.Delete(url),
            "post" => http.Post(url, Json(args[2])),
            "put" => http.Put(url, Json(args[2])),
            "patch" => http.Patch(url, Json(args[2])),
            _ => throw new ArgumentException("usage: get|delete URL, post|put|patch URL JSON, save URL FILE")
        };
        if (args[0] == "save")
        {
            response.SaveToFile(args[2]);
        }

        Console.WriteLine($"{response.StatusCode} {response.IsSuccess} {response.ErrorMessage}");
        Console.WriteLine(response.ContentString);
    }

    private static object Json(string text)
    {
        // The root JsonElement is passed as the body object, so the client sends whatever JSON the
        // text parsed to.
        return JsonDocument.Parse(text).RootElement;
    }
}
