// Stand-in for the code host's branch-archive download, for machines without internet.
// Usage: dotnet ArchiveServer.dll ROOT PORT. Listens on 127.0.0.1:PORT only, and answers
// GET /{owner}/{repo}/archive/refs/heads/{branch}.zip with a zip of ROOT/{repo}-{branch}, made at each request,
// that folder being the zip's single top folder; 404 when the folder is missing.
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;

var root = args[0];
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var match = Regex.Match(context.Request.Url!.AbsolutePath, "^/[^/]+/([^/]+)/archive/refs/heads/([^/]+)\\.zip$");
    var folder = Path.Combine(root, $"{match.Groups[1].Value}-{match.Groups[2].Value}");
    if (context.Request.HttpMethod == "GET" && match.Success && Directory.Exists(folder))
    {
        var zip = Path.GetTempFileName();
        File.Delete(zip);
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, true);
        var bytes = File.ReadAllBytes(zip);
        File.Delete(zip);
        context.Response.ContentType = "application/zip";
        context.Response.OutputStream.Write(bytes);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.Close();
}
