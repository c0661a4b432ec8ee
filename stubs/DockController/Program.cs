// A STAND-IN for the HydraDrive Dock's controller, which is a device and not rebuilt here. It serves
// the dock's topology document at "/" from topology.json beside this file, read again on every
// request, so editing that file while ValdeRio watches plugs drives and extenders in and out.
//
//   dotnet run --project stubs/DockController -- --urls http://127.0.0.1:5181
//   and start ValdeRio with VALDERIO_DOCK_CONTROLLER=http://127.0.0.1:5181/
using System.Runtime.CompilerServices;

var document = Path.Combine(Here(), "topology.json");

var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/", () => Results.Text(File.ReadAllText(document), "application/json"));
app.Run();

// The folder of this source file, so the document is found wherever the stand-in is started from.
static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
