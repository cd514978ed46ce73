// Stand-in for the licence and update server, which can't be had here. It binds to 127.0.0.1 on
// the port given first on its command line, refuses every licence request (any request that is
// not a GET) with HTTP 403 and a message, and answers a GET with the file of that path under the
// folder given second (the update manifest and packages), or 404.
// Usage: dotnet StandInServer.dll <port> <folder>
using System.Net;
using System.Text;

var folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine($"授权/更新服务替身已在 http://127.0.0.1:{args[0]}/ 监听，文件目录：{folder}");
while (true)
{
    var context = await listener.GetContextAsync();
    var response = context.Response;
    byte[] body;
    if (context.Request.HttpMethod != "GET")
    {
        response.StatusCode = 403;
        response.ContentType = "application/json; charset=utf-8";
        body = Encoding.UTF8.GetBytes("{\"message\":\"授权服务替身拒绝所有授权请求。\"}");
    }
    else
    {
        var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
        bool found = file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file);
        response.StatusCode = found ? 200 : 404;
        body = found ? await File.ReadAllBytesAsync(file) : Encoding.UTF8.GetBytes("not found");
    }
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
