// Stand-in for TELTATRO.Blicks.Contracts, the host's plug-in contract: what a Blick tells the host
// about itself (name, group, version, services, nav entries and widgets).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Blicks.Contracts;

/// <summary>A plug-in the host loads: it registers its services and names its nav entries and widgets.</summary>
public interface IBlick
{
    string Name { get; }
    string Group { get; }
    string Version { get; }
    void ConfigureServices(IServiceCollection services);
    IEnumerable<BlickNavItem> GetNavItems();
    IEnumerable<BlickWidget> GetWidgets();
}

/// <summary>A link the host shows in its navigation.</summary>
public sealed record BlickNavItem(string Label, string Route);

/// <summary>A component the host can place on its own pages, given by type.</summary>
public sealed record BlickWidget(string Name, Type ComponentType);

/// <summary>Reads a plug-in's version from its assembly.</summary>
public static class BlickAssemblyVersion
{
    /// <summary>The informational version without build metadata, else the assembly version.</summary>
    public static string Of(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrWhiteSpace(informational)
            ? assembly.GetName().Version?.ToString() ?? "0.0.0"
            : informational.Split('+')[0];
    }
}
