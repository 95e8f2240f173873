using CodeConstellation.App;
using CodeConstellation.App.Components;
using CodeConstellation.App.Services;

var launch = LaunchOptions.FromArgs(args, out var hostArgs);
var builder = WebApplication.CreateBuilder(hostArgs);
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
// Serves wwwroot and the framework's scripts from the build output in any environment, as `dotnet run` does.
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddCodeConstellation(
    launch, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodeConstellation"));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
