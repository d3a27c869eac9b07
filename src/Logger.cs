/*
 * Sends messages to System.Diagnostics.Trace by severity, so they reach whatever trace listeners
 * the host has configured; Trace and Verbose both map to TraceInformation.
 */
#pragma warning disable CS1591

internal static class Logger
{
    public static void Error(Exception ex, String message)
    {
        // Only the exception type name and message are kept; the stack trace is not written.
        Error($"{message}\r\nException Type: {ex.GetType().Name} - {ex.Message}");
    }

    public static void Error(String message)
    {
        System.Diagnostics.Trace.TraceError(message);
    }

    public static void Warning(String message)
    {
        System.Diagnostics.Trace.TraceWarning(message);
    }

    public static void Trace(String message)
    {
        System.Diagnostics.Trace.TraceInformation(message);
    }

    public static void Verbose(String message)
    {
        System.Diagnostics.Trace.TraceInformation(message);
    }
}
