// Stand-in for the maker's download server (IIS with directory listings): serves the folder given as its argument
// on http://localhost:8080, each file for GET and HEAD, each folder as an IIS-style listing (each link preceded by its size).
using System.Net;
using Microsoft.Extensions.FileProviders;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var app = WebApplication.Create();
app.Urls.Add("http://localhost:8080");

// Files first: the listing's route below matches every path
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
app.UseRouting();

app.MapGet("/{**path}", (string? path) =>
{
    var folder = Path.GetFullPath(Path.Combine(root, path ?? string.Empty));
    if (!folder.StartsWith(root) || !Directory.Exists(folder)) return Results.NotFound();

    var links = Directory.GetFileSystemEntries(folder).Order().Select(entry =>
    {
        var name = WebUtility.HtmlEncode(Path.GetFileName(entry));
        return File.Exists(entry)
            ? $"{new FileInfo(entry).Length} <A HREF=\"{name}\">{name}</A><br>"
            : $"&lt;dir&gt; <A HREF=\"{name}/\">{name}</A><br>";
    });
    return Results.Content($"<html><body><pre>\n{string.Join('\n', links)}\n</pre></body></html>", "text/html");
});

app.Run();
