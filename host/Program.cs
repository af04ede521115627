using TELTATRO.Blicks.Contracts;
using TELTATRO.Host.Components;
using TELTATRO.Stubs.Services;
using TELTATRO.VideoProducerContext.Blick;

var builder = WebApplication.CreateBuilder(args);

// The host's settings name its folders relative to the content root.
string InContentRoot(string key) =>
    Path.Combine(builder.Environment.ContentRootPath, builder.Configuration[$"Host:{key}"] ?? "");

var blick = new VideoProducerBlick();
builder.Services.AddSingleton<IBlick>(blick);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddHostStandIns(
    InContentRoot("DataFolder"),
    InContentRoot("FilesRoot"),
    string.IsNullOrWhiteSpace(builder.Configuration["Host:ChooserFolder"]) ? null : InContentRoot("ChooserFolder"));
blick.ConfigureServices(builder.Services);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(VideoProducerBlick).Assembly);
app.Run();
