/*
 * Holds the exception for requests the server's rules refuse, and two logger shortcuts that pass
 * an exception or a message with its arguments straight to LogError or LogInformation.
 */
namespace Oblatix.ManicTime.Server;

/// <summary>A request that the server's rules refuse.</summary>
public class BusinessException(string message) : Exception(message);

public static class LoggerExtensions
{
    public static void LogContextError(this ILogger logger, Exception exception, string message, params object?[] args) => logger.LogError(exception, message, args);

    public static void LogContextInformation(this ILogger logger, string message, params object?[] args) => logger.LogInformation(message, args);
}
