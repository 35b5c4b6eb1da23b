// Stand-in for the launcher's update host: serves one folder over HTTP on loopback, byte ranges
// included, through ASP.NET Core's static files. Any file type is served.
// Usage: UpdateServer <folder> [url]   (default url http://127.0.0.1:5080)
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/update-root");
string url = args.Length > 1 ? args[1] : "http://127.0.0.1:5080";

WebApplication app = WebApplication.CreateSlimBuilder().Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
app.Run(url);
