// Stand-in for the calendar feed server, which no machine here reaches: listens on
// http://127.0.0.1:PORT/ (5080 when not given) and answers every GET with FILE's bytes as
// application/json, reading FILE again on each request; 404 when FILE does not exist.
// Usage: dotnet run --project stubs/FeedServer -- FILE [PORT]
using System.Net;

var file = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? args[1] : "5080";

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Feed stand-in on http://127.0.0.1:{port}/ serving {file}");

while (true)
{
    var context = await listener.GetContextAsync();

    if (File.Exists(file))
    {
        var body = await File.ReadAllBytesAsync(file);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body);
    }
    else
    {
        context.Response.StatusCode = 404;
    }

    context.Response.Close();
}
