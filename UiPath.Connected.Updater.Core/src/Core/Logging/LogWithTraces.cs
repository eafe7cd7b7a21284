/*
 * Connects Microsoft.Extensions.Logging to System.Diagnostics.Trace. The registration makes one
 * provider the only sink of the logger factory. Each logger that provider creates prefixes its
 * messages with the last segment of its category and writes them through Trace, using a method
 * chosen by level. Typed ILogger<T> resolves to Logger<T>, which is built on the registered
 * factory, so injected loggers end up in TraceLogger.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Logging;

/// <summary>
/// Routes everything an <see cref="ILogger"/> sees into the .NET tracing infrastructure (Trace).
/// </summary>
internal static class LogWithTraces
{
    public static void RegisterLogger(ServiceCollection services)
    {
        services.AddSingleton<ILoggerProvider, TraceLoggerProvider>();
        // The factory takes the provider singleton from the container instead of creating another.
        // ClearProviders leaves that provider as its only output, and the Trace minimum lets every
        // level through to IsEnabled.
        services.AddSingleton<ILoggerFactory>(sp =>
        {
            var provider = sp.GetRequiredService<ILoggerProvider>();
            return LoggerFactory.Create(builder =>
            {
                builder.ClearProviders();
                builder.AddProvider(provider);
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
            });
        });
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
    }
}

internal class TraceLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new TraceLogger(categoryName);

    public void Dispose() { }
}

public class TraceLogger : ILogger
{
    private readonly string _categoryName;

    public TraceLogger(string categoryName)
    {
        // Strip the namespace — the Trace output doesn't need it.
        var lastDot = categoryName.LastIndexOf('.');
        // Example: category "A.B.Logger" becomes "Logger"; a name with no dot is kept whole.
        _categoryName = lastDot >= 0 ? categoryName[(lastDot + 1)..] : categoryName;
    }

    public IDisposable BeginScope<TState>(TState state) => null!;

    /// <summary>
    /// Every level except None is enabled; level filtering is left to the factory's minimum.
    /// </summary>
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => logLevel != Microsoft.Extensions.Logging.LogLevel.None;

    public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        // Message layout is the short category, a space, then the formatted state; when an
        // exception is present, its ToString text follows on a new line.
        var message = _categoryName + " " + formatter(state, exception);
        if (exception != null)
            message += "\n" + exception;

        // Error and Critical go to TraceError, Warning to TraceWarning and Information to
        // TraceInformation; Trace and Debug fall through to the plain WriteLine.
        switch (logLevel)
        {
            case Microsoft.Extensions.Logging.LogLevel.Error:
            case Microsoft.Extensions.Logging.LogLevel.Critical:
                System.Diagnostics.Trace.TraceError(message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Warning:
                System.Diagnostics.Trace.TraceWarning(message);
                break;
            case Microsoft.Extensions.Logging.LogLevel.Information:
                System.Diagnostics.Trace.TraceInformation(message);
                break;
            default:
                System.Diagnostics.Trace.WriteLine(message);
                break;
        }
    }
}
