using Microsoft.Extensions.FileProviders;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Host.Components;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick;

var builder = WebApplication.CreateBuilder(args);

// The host's settings name its folders relative to the content root.
string InContentRoot(string key) =>
    Path.Combine(builder.Environment.ContentRootPath, builder.Configuration[$"Host:{key}"] ?? "");

var filesRoot = InContentRoot("FilesRoot");
Directory.CreateDirectory(filesRoot);

var blick = new VideoProducerBlick();
builder.Services.AddSingleton<IBlick>(blick);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddHostStandIns(
    InContentRoot("DataFolder"),
    filesRoot,
    string.IsNullOrWhiteSpace(builder.Configuration["Host:ChooserFolder"]) ? null : InContentRoot("ChooserFolder"));
blick.ConfigureServices(builder.Services);

var app = builder.Build();
// The project folders are read as the host starts, so a presentation opened from one is written
// back to it from its first save.
app.Services.GetRequiredService<ProjectFolderService>();
app.UseAntiforgery();
app.MapStaticAssets();
// The files root, at the address the file store gives its files.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(filesRoot),
    RequestPath = "/" + HostStandIns.FilesURLPrefix,
    ServeUnknownFileTypes = true,
});
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(VideoProducerBlick).Assembly);
app.Run();
