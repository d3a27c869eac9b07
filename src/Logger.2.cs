/*
 * A thin wrapper over System.Diagnostics.Trace that maps Error, Warning and Trace to the matching
 * trace levels. Verbose uses the information level like Trace, and the exception overload logs
 * message: TypeName: Message without a stack trace.
 */
using System;
using System.Diagnostics;

internal static class Logger
{
    public static void Error(Exception ex, String message)
    {
        Error($"{message}: {ex.GetType().Name}: {ex.Message}");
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
