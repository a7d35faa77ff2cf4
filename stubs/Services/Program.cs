// Stand-in for the licence server and the SMS gateway, which cannot be reached from here.
// Licence server: every request is refused (403), so every company stays unlicensed.
// SMS gateway: POST /sms records each message (To, From, Body) as one JSON line in sms.log and
// answers "queued"; GET /sms returns the recorded lines.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

var port = args.Length > 0 ? args[0] : "8091";
var log = Path.Combine(Environment.CurrentDirectory, "sms.log");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"licence server and SMS gateway stand-in on http://127.0.0.1:{port}/, messages in {log}");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    string body;
    if (request.Url.AbsolutePath == "/sms" && request.HttpMethod == "POST")
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
        var line = JsonSerializer.Serialize(new { To = form["To"], From = form["From"], Body = form["Body"], Date = DateTime.UtcNow });
        lock (log) File.AppendAllText(log, line + "\n");
        body = "queued";
    }
    else if (request.Url.AbsolutePath == "/sms")
    {
        body = File.Exists(log) ? File.ReadAllText(log) : string.Empty;
    }
    else
    {
        response.StatusCode = (int)HttpStatusCode.Forbidden;
        body = "{\"error\":\"unlicensed\"}";
    }
    var bytes = Encoding.UTF8.GetBytes(body);
    response.OutputStream.Write(bytes);
    response.Close();
}
