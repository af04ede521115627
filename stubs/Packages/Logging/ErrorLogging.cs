// Stand-in for TELTATRO.Common.Logging: the error log the plug-in writes its failures to.
namespace TELTATRO.Common.Logging;

/// <summary>Where a component reports a failure it handled.</summary>
public interface IErrorLogger
{
    void AddToErrorLog(Exception exception, string message);

    void AddToErrorLog(Exception exception, string message, LogMetaData meta);
}

/// <summary>Extra details that travel with a log entry; None carries nothing.</summary>
public sealed class LogMetaData
{
    public static LogMetaData None { get; } = new();
}
