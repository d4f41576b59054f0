// Stand-in for the Scene Flow download server: counts downloads and serves the folder given as its argument, zipped, as LatestVersionApp.zcf,
// over HTTP on port 80 and HTTPS on port 443, with a certificate for cdn.valvitor.example that its first start makes (SceneFlowServer.pfx, and SceneFlowServer.cer to trust).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

string folder = args[0];
int downloads = 0;

if (!File.Exists("SceneFlowServer.pfx"))
{
    using var key = RSA.Create(2048);
    var certificateRequest = new CertificateRequest("CN=cdn.valvitor.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("cdn.valvitor.example");
    certificateRequest.CertificateExtensions.Add(names.Build());
    using var made = certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    File.WriteAllBytes("SceneFlowServer.pfx", made.Export(X509ContentType.Pkcs12));
    File.WriteAllBytes("SceneFlowServer.cer", made.Export(X509ContentType.Cert));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile("SceneFlowServer.pfx", null);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenAnyIP(80);
    kestrel.ListenAnyIP(443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
Console.WriteLine($"Serving {folder} at http://+:80/SceneFlow/ and https://+:443/SceneFlow/, certificate in {Path.GetFullPath("SceneFlowServer.cer")}");

app.MapGet("/SceneFlow/dwn_count.php", (HttpRequest request) =>
{
    if (request.Query["action"] != "add")
        return Results.NotFound();
    Console.WriteLine($"Downloads: {Interlocked.Increment(ref downloads)}");
    return Results.Text("Complete");
});
app.MapMethods("/SceneFlow/LatestVersionApp.zcf", ["GET", "HEAD"], () =>
{
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, zip);
    return Results.Bytes(zip.ToArray(), "application/zip");
});
app.Run();
