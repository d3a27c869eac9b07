/*
 * Forwards messages at four levels to System.Diagnostics.Trace; Trace and Verbose both write
 * information entries.
 */
using System;
using System.Diagnostics;

internal static class Log
{
    /// <summary>
    /// Example: "Load failed." with a FileNotFoundException saying x logs "Load failed.
    /// Error(FileNotFoundException): x".
    /// </summary>
    public static void Error(Exception ex, String message)
    {
        Error($"{message} Error({ex.GetType().Name}): {ex.Message}");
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
        // Full qualification is needed because inside this class the bare name Trace refers to
        // this method.
        System.Diagnostics.Trace.TraceInformation(message);
    }

    public static void Verbose(String message)
    {
        System.Diagnostics.Trace.TraceInformation(message);
    }
}
