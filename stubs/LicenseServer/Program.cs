/*
 * Stand-in for the licence server, which cannot be had here. It listens on
 * http://127.0.0.1:PORT/ (the first argument, 8080 by default) and always refuses: a POST to
 * /api/v1/activate gets HTTP 403 and {"error":"…"} naming the hwid it was sent, and any other
 * request gets 404. It makes no token and holds no key.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ (refuses every activation)");

while (true)
{
    var ctx = listener.GetContext();
    var req = ctx.Request;
    string body = "";
    if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/api/v1/activate")
    {
        string hwid;
        try
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            hwid = JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("hwid").GetString();
        }
        catch (Exception) { hwid = "?"; }
        ctx.Response.StatusCode = 403;
        ctx.Response.ContentType = "application/json";
        body = JsonSerializer.Serialize(new { error = $"устройство {hwid} не активировано" });
    }
    else
        ctx.Response.StatusCode = 404;
    var bytes = Encoding.UTF8.GetBytes(body);
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}
