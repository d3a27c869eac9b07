/*
 * Wraps the native event tracer in a managed object that mirrors its created, tracing and logging
 * states as flags. The constructor derives the event log folder from a root path and registers the
 * native library through NativeLibraryRegistry. It also points the static Instance at the newest
 * object. Create makes the folder and the native instance, and EnableTracing calls Create on
 * demand before switching tracing and log writing. AddEvent needs a created instance, and
 * TryGetEvents reads events with a size query followed by a fill call. Each native status passes
 * through IsSuccess, which treats negative values as failure.
 */
namespace Zalbevan;

using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary> Provides an interface to the native event tracing DLL.</summary>
public sealed class GarlanixEventTracer : IDisposable
{
    #region Singleton

    /// <summary> The singleton instance of the GarlanixEventTracer.</summary>
    public static GarlanixEventTracer Instance { get; private set; } = null;

    #endregion Singleton

    /// <summary>
    /// Set once in the constructor; for example, a root of "C:\Logs" gives "C:\Logs\EventLog".
    /// </summary>
    private readonly String _logDirectoryPath = null;

    /// <summary> Gets a value indicating whether the tracer has been created.</summary>
    public Boolean IsCreated { get; private set; } = false;

    /// <summary> Gets a value indicating whether events are being traced.</summary>
    public Boolean IsTracingEnabled { get; private set; } = false;

    /// <summary> Gets a value indicating whether events are being logged.</summary>
    public Boolean IsLoggingEnabled { get; private set; } = false;

    /// <summary> Initializes a new instance of the GarlanixEventTracer class.</summary>
    /// <param name="serviceLogDirectoryPath">The logging root log path.</param>
    public GarlanixEventTracer(String serviceLogDirectoryPath)
    {
        // An empty string is rejected as well as null, and both raise ArgumentNullException.
        if (String.IsNullOrEmpty(serviceLogDirectoryPath))
        {
            throw new ArgumentNullException(nameof(serviceLogDirectoryPath));
        }

        // Build the path to the output log directory.
        this._logDirectoryPath = Path.Combine(serviceLogDirectoryPath, "EventLog");

        // Register the library.
        NativeLibraryRegistry.Instance.RegisterLibrary(Assembly.GetExecutingAssembly(), "SyriTiaNativeLibrary.dll");

        // Set the singleton instance.
        Instance = this;
    }

    #region IDisposable

    /// <summary> Performs destruction when utilized in a using statement.</summary>
    public void Dispose()
    {
        // The Boolean result of Destroy is discarded; disposing an instance that was never created
        // logs a trace and does nothing else.
        Destroy();
    }

    #endregion IDisposable

    /// <summary> Creates the instance of the native event tracer.</summary>
    /// <returns>A Boolean value indicating the result of the instance creation.</returns>
    public Boolean Create()
    {
        // A second Create is reported as a failure even though a native instance exists, so
        // callers check IsCreated first, as EnableTracing does.
        if (this.IsCreated)
        {
            Logger.Error("GarlanixEventTracer::Create - The instance of the native event tracer has already been created.");
            return false;
        }

        try
        {
            // Ensure the root and event log directories exist.
            if (!Directory.Exists(this._logDirectoryPath))
            {
                // CreateDirectory also creates any missing parent folders, so the root path need
                // not exist yet.
                Directory.CreateDirectory(this._logDirectoryPath);
            }

            // Create the instance of the native event tracer.
            Garlanix.EventTracing.Shim.EventTracing.CreateInstance(this._logDirectoryPath, false, false);

            // Ensure the instance was created.
            this.IsCreated = Garlanix.EventTracing.Shim.EventTracing.IsInstanceCreated();
            // CreateInstance returns nothing, so success is read back from the native side through
            // IsInstanceCreated.
            if (!this.IsCreated)
            {
                Logger.Error($"GarlanixEventTracer::Create - Unable to create instance of native event tracer.");
                return false;
            }

            Logger.Trace("GarlanixEventTracer::Create - Instance of the native event tracer successfully created.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"GarlanixEventTracer::Create - Unable to create instance of native event tracer.");
            return false;
        }

        // Only reached with IsCreated true, so this always returns true.
        return this.IsCreated;
    }

    /// <summary> Destroys the instance of the native event tracer.</summary>
    /// <returns>A Boolean value indicating the result of the instance destruction.</returns>
    public Boolean Destroy()
    {
        // Having nothing to destroy counts as success, which lets Dispose run on an instance that
        // was never created.
        if (!this.IsCreated)
        {
            Logger.Trace("GarlanixEventTracer::Destroy - The instance of the native event tracer has not been created.");
            return true;
        }

        try
        {
            // Destroy the instance of the native event tracer.
            Garlanix.EventTracing.Shim.EventTracing.DestroyInstance();

            // Ensure the instance was destroyed.
            this.IsCreated = Garlanix.EventTracing.Shim.EventTracing.IsInstanceCreated();
            // The flag is re-read from the native side, so if the instance survives, IsCreated
            // stays true and Destroy can be called again.
            if (this.IsCreated)
            {
                Logger.Error($"GarlanixEventTracer::Destroy - Unable to destroy instance of native event tracer.");
                return false;
            }

            // A new native instance starts with tracing and log writing off.
            this.IsTracingEnabled = false;
            this.IsLoggingEnabled = false;

            Logger.Trace("GarlanixEventTracer::Destroy - Instance of the native event tracer successfully destroyed.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"GarlanixEventTracer::Destroy - Unable to destroy instance of native event tracer.");
            return false;
        }

        return this.IsCreated == false;
    }

    /// <summary> Adds an event with the provided name, type, and id.</summary>
    /// <param name="eventName">The name of the event.</param>
    /// <param name="eventType">The GarlanixEventTracerEventType.</param>
    /// <param name="eventId">The GarlanixEventTracerEventId.</param>
    /// <returns>A Boolean value indicating the success or failure of adding the event.</returns>
    public Boolean AddEvent(String eventName, GarlanixEventTracerEventType eventType, GarlanixEventTracerEventId eventId)
    {
        try
        {
            // Unlike EnableTracing, this never creates the instance; events added before Create or
            // EnableTracing are refused with false and nothing is logged.
            if (!this.IsCreated)
            {
                return false;
            }

            // Both enum values are passed as their raw Int32 numbers.
            var status = Garlanix.EventTracing.Shim.EventTracing.AddEvent(eventName, (Int32)eventType, (Int32)eventId);
            return this.IsSuccess(status, "GarlanixEventTracer::AddEvent");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "GarlanixEventTracer::AddEvent - Unable to add event.");
            return false;
        }
    }

    /// <summary> Enables the specified modes for the GarlanixEventTracer.</summary>
    /// <param name="enableTracing">A Boolean value representing if tracing should be enabled.</param>
    /// <param name="enableLogging">A Boolean value representing if logging should be enabled.</param>
    /// <returns>A Boolean value indicating the success or failure of enabling the event tracer modes.</returns>
    public Boolean EnableTracing(Boolean enableTracing, Boolean enableLogging)
    {
        try
        {
            if (!this.IsCreated)
            {
                // Lazy creation means a constructed tracer only needs EnableTracing to start
                // working.
                if (!this.Create())
                {
                    return false;
                }
            }

            var status = Garlanix.EventTracing.Shim.EventTracing.EnableTracing(enableTracing);
            if (!this.IsSuccess(status, "GarlanixEventTracer::EnableTracing"))
            {
                return false;
            }

            // The native query returns 0, 1 or a negative error, and "> 0" maps an error to false.
            // For example, asking for true while the query returns -3 gives false, which triggers
            // the mismatch below.
            this.IsTracingEnabled = Garlanix.EventTracing.Shim.EventTracing.IsTracingEnabled() > 0;
            if (this.IsTracingEnabled != enableTracing)
            {
                Logger.Error($"GarlanixEventTracer::IsTracingEnabled expected {enableTracing} got {this.IsTracingEnabled}");
                return false;
            }

            var success = true;
            // Log writing is only started or stopped when the requested state differs from the
            // flag, so repeating the same request is a successful no-op.
            if (enableLogging && !this.IsLoggingEnabled)
            {
                status = Garlanix.EventTracing.Shim.EventTracing.StartLogWriting();
                success = this.IsSuccess(status, "GarlanixEventTracer::StartLogWriting");

                // The flag is set only on success, so a later call with enableLogging true tries
                // StartLogWriting again.
                this.IsLoggingEnabled = success;
            }
            else if (!enableLogging && this.IsLoggingEnabled)
            {
                status = Garlanix.EventTracing.Shim.EventTracing.StopLogWriting();
                success = this.IsSuccess(status, "GarlanixEventTracer::StopLogWriting");

                // Cleared whatever the status.
                this.IsLoggingEnabled = false;
            }

            return success;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"GarlanixEventTracer::EnableTracing - Unable to set the tracing state.");
            return false;
        }
    }

    /// <summary> Attempts to get the existing events as a string.</summary>
    /// <param name="events">When this method returns, contains the string value of the events data stored in the native instance if the operation succeeded or null if it failed.</param>
    /// <returns>A Boolean value indicating the success or failure of the operation..</returns>
    public Boolean TryGetEvents(out String events)
    {
        // Stays null on every false return.
        events = null;

        try
        {
            // Get the size of the string value of the event data.
            var size = Garlanix.EventTracing.Shim.EventTracing.GetEvents(IntPtr.Zero, 0);
            // A zero pointer with length 0 asks only for the byte count of the events text.
            if (!this.IsSuccess(size, "GarlanixEventTracer::GetEvents"))
            {
                return false;
            }

            // Ensure the events string has a value.
            if (size == 0)
            {
                // An empty store is reported as false, with events still null.
                Logger.Trace($"GarlanixEventTracer::GetEvets - The native event tracer events string has no value.");
                return false;
            }

            // Allocate a chunk of memory for the event tracer data.
            var charsPtr = IntPtr.Zero;
            try
            {
                // Exactly size bytes are allocated; the fill call below is told this length.
                charsPtr = Marshal.AllocHGlobal(size);
            }
            catch (OutOfMemoryException ex)
            {
                Logger.Error(ex, "GarlanixEventTracer::GetEvents - Out of memory while attempting to allocate memory for the events string.");
                return false;
            }

            // The finally block frees the buffer on every path, including the early return after a
            // failed fill.
            try
            {
                // Get the actual event trace data.
                var status = Garlanix.EventTracing.Shim.EventTracing.GetEvents(charsPtr, size);
                // A successful status is the number of bytes written, and it is then used as the
                // string length, so text beyond it in the buffer is ignored.
                if (!this.IsSuccess(status, "GarlanixEventTracer::GetEvents"))
                {
                    return false;
                }

                // Write the memory to the tracing log.
                events = Marshal.PtrToStringAnsi(charsPtr, status);
            }
            finally
            {
                // Release the allocated memory.
                Marshal.FreeHGlobal(charsPtr);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "GarlanixEventTracer::GetEvents - Unable to get events.");
            return false;
        }
        // Reached only after events has been assigned.
        return true;
    }

    /// <summary> Clears the existing events.</summary>
    /// <returns>A Boolean value indicating the success or failure of the operation.</returns>
    public Boolean ClearEvents()
    {
        try
        {
            // Unlike AddEvent, this does not check IsCreated and goes straight to the native call.
            var status = Garlanix.EventTracing.Shim.EventTracing.ClearEvents();
            return this.IsSuccess(status, "GarlanixEventTracer::ClearEvents");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "GarlanixEventTracer::ClearEvents - Unable to clear events.");
            return false;
        }
    }

    /// <summary>
    /// Common test for native statuses: zero and positive values succeed, for example 5 gives true,
    /// while -2 is logged together with its TraceEventStatuses cast and gives false.
    /// </summary>
    private Boolean IsSuccess(Int32 status, String message)
    {
        if (status >= 0)
        {
            return true;
        }

        Logger.Error($"{message} failed.\r\nStatus: {status}\r\nMessage: {((Garlanix.EventTracing.Shim.TraceEventStatuses)status)}");
        return false;
    }
}
