// Stand-in for the Scene Flow download server: counts downloads and serves the folder given as its argument, zipped, as LatestVersionApp.zcf.
using System.IO.Compression;
using System.Net;

string folder = args[0];
int downloads = 0;

var listener = new HttpListener();
listener.Prefixes.Add("http://+:80/SceneFlow/");
listener.Start();
Console.WriteLine($"Serving {folder} at http://+:80/SceneFlow/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerResponse response = context.Response;
    byte[] body = [];
    switch (context.Request.Url!.AbsolutePath)
    {
        case "/SceneFlow/dwn_count.php" when context.Request.QueryString["action"] == "add":
            Console.WriteLine($"Downloads: {++downloads}");
            body = "Complete"u8.ToArray();
            break;
        case "/SceneFlow/LatestVersionApp.zcf":
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(folder, zip);
            body = zip.ToArray();
            response.ContentType = "application/zip";
            break;
        default:
            response.StatusCode = 404;
            break;
    }
    response.ContentLength64 = body.Length;
    if (context.Request.HttpMethod != "HEAD")
        response.OutputStream.Write(body);
    response.Close();
}
