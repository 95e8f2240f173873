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

// A rendered picture comes back from the browser as one message, far above SignalR's 32 KB default.
builder.Services.AddRazorComponents().AddInteractiveServerComponents()
    .AddHubOptions(o => o.MaximumReceiveMessageSize = null);
// DoNotVerify: where the folder does not exist yet, the default gives "" and the data would land in the current directory.
var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
builder.Services.AddCodeConstellation(launch, Path.Combine(appData, "CodeConstellation"));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
