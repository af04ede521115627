using System.Reflection;
using TELTATRO.Common.Logging;

namespace TELTATRO.VideoProducerContext.Blick.Defaults;

/// <summary>
/// An error logger that writes nothing: the fallback for an application that did not supply one.
/// </summary>
/// <remarks>
/// Synchronous dispatch answers every call, property getters included, with null, and nothing is logged.
/// </remarks>
public class QuietErrorLogger : DispatchProxy
{
    /// <summary>
    /// DispatchProxy.Create requires a proxy type that is not sealed or abstract and has a
    /// parameterless constructor.
    /// </summary>
    public static IErrorLogger Create() => DispatchProxy.Create<IErrorLogger, QuietErrorLogger>();

    /// <summary>
    /// Every call returns null, whatever the member or arguments.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
}
