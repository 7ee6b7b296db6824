// Stand-in for an RFC 3161 timestamp authority, for tests only. It is just an HTTP wrapper: each
// POST of application/timestamp-query is handed to OpenSSL's own TSA (`openssl ts -reply` with the
// config made by stubs/tsa/up.sh) and its output is answered as 200 application/timestamp-reply;
// 500 when openssl fails, 415 for another content type, 405 for another method.
// Usage: dotnet Tsa.dll OPENSSL_TS_CONFIG [PREFIX]   (PREFIX defaults to http://127.0.0.1:8318/)
using System.Diagnostics;
using System.Net;

var config = args[0];
var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8318/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"TSA stand-in listening on {prefix}");
// One request at a time, so openssl's serial file is never updated by two runs at once.
while (true)
{
    var context = listener.GetContext();
    try { Answer(context); }
    catch (Exception error)
    {
        Console.Error.WriteLine(error);
        try { context.Response.StatusCode = 500; } catch (Exception) { }
    }
    finally { context.Response.Close(); }
}

void Answer(HttpListenerContext context)
{
    var response = context.Response;
    if (context.Request.HttpMethod != "POST") { response.StatusCode = 405; return; }
    var type = context.Request.ContentType?.Split(';')[0].Trim();
    if (!string.Equals(type, "application/timestamp-query", StringComparison.OrdinalIgnoreCase)) { response.StatusCode = 415; return; }
    var query = Path.GetTempFileName();
    var reply = Path.GetTempFileName();
    try
    {
        using (var file = File.Create(query)) context.Request.InputStream.CopyTo(file);
        var start = new ProcessStartInfo("openssl") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "ts", "-reply", "-config", config, "-queryfile", query, "-out", reply }) start.ArgumentList.Add(arg);
        // Debian's openssl must not pick up the OpenSSL 3.5 libraries the tests put on the path.
        start.Environment.Remove("LD_LIBRARY_PATH");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        output.Wait();
        process.WaitForExit();
        var body = File.ReadAllBytes(reply);
        if (process.ExitCode != 0 || body.Length == 0)
        {
            Console.Error.WriteLine($"openssl ts -reply failed ({process.ExitCode}): {errors}");
            response.StatusCode = 500;
            return;
        }
        response.StatusCode = 200;
        response.ContentType = "application/timestamp-reply";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    finally
    {
        File.Delete(query);
        File.Delete(reply);
    }
}
