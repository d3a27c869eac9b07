/*
 * Wraps the native tracing API in an object that tracks whether the native instance exists and
 * whether tracing and log writing are on. Construction registers the native library and records
 * the object in Instance; Create, or EnableTracing on first use, builds the native instance in a
 * tracing subfolder, and Destroy or Dispose tears it down. Native status codes pass through
 * IsSuccess, where a negative value is a logged failure. Most public methods catch exceptions, log
 * them and return false instead of throwing.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    using Garlanix.EventTracing.Shim;

    public sealed class GarlanixEventTracer : IDisposable
    {
        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently constructed
        /// tracer, whether or not Create has run on it.
        /// </summary>
        public static GarlanixEventTracer Instance { get; private set; }

        public bool IsCreated { get; private set; }

        public bool IsTracingEnabled { get; private set; }

        public bool IsLoggingEnabled { get; private set; }

        private readonly String _logDirectory;
        
        /// <summary>
        /// Throws ArgumentNullException for empty as well as null paths. Example: /var/log/svc
        /// gives a log directory of /var/log/svc/tracing.
        /// </summary>
        public GarlanixEventTracer(String serviceLogDirectoryPath)
        {
            if (String.IsNullOrEmpty(serviceLogDirectoryPath))
            {
                throw new ArgumentNullException(nameof(serviceLogDirectoryPath));
            }

            this._logDirectory = Path.Combine(serviceLogDirectoryPath, "tracing");

            var assembly = Assembly.GetExecutingAssembly();
            
            NativeLibraryRegistry.Instance.RegisterLibrary(assembly, "SyriTia");
            Instance = this;
        }

        public void Dispose() => this.Destroy();

        /// <summary>
        /// Returns true when a native instance exists afterwards; the already-created case returns
        /// true without a native call, though it is logged as an error.
        /// </summary>
        public Boolean Create()
        {
            try
            {
                if (this.IsCreated)
                {
                    Log.Error("Instance already created.");
                    return true;
                }

                if (!Directory.Exists(this._logDirectory))
                {
                    Directory.CreateDirectory(this._logDirectory);
                }

                EventTracing.CreateInstance(this._logDirectory, false, false);
                
                // CreateInstance returns nothing, so the native side is queried to learn whether
                // the instance really exists.
                this.IsCreated = EventTracing.IsInstanceCreated();

                if (!this.IsCreated)
                {
                    Log.Error("Instance initialization failed.");
                    return false;
                }

                Log.Trace("GarlanixEventTracer instance successfully created.");
                return this.IsCreated;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Instance initialization failed.");
            }

            return false;
        }

        /// <summary>
        /// A never-created instance counts as success; after DestroyInstance the native state is
        /// read back, and if the instance survives IsCreated stays true and false is returned.
        /// </summary>
        public Boolean Destroy()
        {
            try
            {
                if (!this.IsCreated)
                {
                    Log.Trace("Instance not created.");
                    return true;
                }

                EventTracing.DestroyInstance();

                this.IsCreated = EventTracing.IsInstanceCreated();

                if (this.IsCreated)
                {
                    Log.Error("Instance destruction failed.");
                    return false;
                }

                // A new native instance starts with tracing and log writing off.
                this.IsTracingEnabled = false;
                this.IsLoggingEnabled = false;
                Log.Trace("GarlanixEventTracer instance successfully destroyed.");
                return !this.IsCreated;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Instance destruction failed.");
                return false;
            }
        }

        /// <summary>
        /// Without a native instance the event is dropped and true is returned; otherwise the enum
        /// values are cast to Int32 and the native status decides the result.
        /// </summary>
        public Boolean AddEvent(String eventName, GarlanixEventTracerEventType eventType, GarlanixEventTracerEventId eventId)
        {
            try
            {
                if (this.IsCreated)
                {
                    var result = EventTracing.AddEvent(eventName, (Int32)eventType, (Int32)eventId);
                    return this.IsSuccess(result, "Add event");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Add event failed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the native instance on demand, applies the tracing flag and confirms it by
        /// reading it back, then starts or stops log writing only when enableLogging differs from
        /// the cached IsLoggingEnabled.
        /// </summary>
        public Boolean EnableTracing(Boolean enableTracing, Boolean enableLogging)
        {
            try
            {
                if (!this.IsCreated)
                {
                    if (!this.Create()) 
                    {
                        return false;
                    }
                }

                var result = EventTracing.EnableTracing(enableTracing);
                if (!this.IsSuccess(result, "Enable tracing"))
                {
                    return false;
                }

                // Any positive native value counts as enabled; zero or a negative value counts as
                // disabled.
                this.IsTracingEnabled = EventTracing.IsTracingEnabled() > 0;
                if (this.IsTracingEnabled != enableTracing)
                {
                    Log.Error($"Failed to enabled tracing with value - {enableTracing}.");
                    return false;
                }

                var ok = true;

                // Example: with logging off and enableLogging true, StartLogWriting runs; a result
                // of -1 leaves IsLoggingEnabled false and the method returns false.
                if (enableLogging && !this.IsLoggingEnabled)
                {
                    result = EventTracing.StartLogWriting();
                    ok = this.IsSuccess(result, "Start log writing");
                    this.IsLoggingEnabled = ok;
                }
                else if (!enableLogging && this.IsLoggingEnabled)
                {
                    result = EventTracing.StopLogWriting();
                    ok = this.IsSuccess(result, "Stop log writing");
                    // Logging is marked off even when StopLogWriting reports failure, while the
                    // method still returns false in that case.
                    this.IsLoggingEnabled = false;
                }

                return ok;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Enable tracing failed.");
                return false;
            }
        }

        /// <summary>
        /// Uses two native calls: GetEvents(IntPtr.Zero, 0) reports the needed size, then a buffer
        /// of that size is filled. Example: a size of 120 allocates 120 bytes, and a second result
        /// of 118 builds the string from the first 118 bytes. events stays null whenever false is
        /// returned.
        /// </summary>
        public Boolean TryGetEvents(out String events)
        {
            events = null;
            
            try
            {
                var result = EventTracing.GetEvents(IntPtr.Zero, 0);
                
                if (!this.IsSuccess(result, "Get event size"))
                {
                    return false;
                }

                // A size of zero is reported as a failure, so an empty event store yields false
                // rather than an empty string.
                if (result == 0)
                {
                    Log.Error("Failed to get events! They're empty! LOL try using it");
                    return false;
                }

                var bufferPtr = IntPtr.Zero;

                try
                {
                    bufferPtr = Marshal.AllocHGlobal(result);
                }
                catch (OutOfMemoryException ex)
                {
                    Log.Error(ex, "Could not allocate memory to get events.");
                    return false;
                }

                try
                {
                    var writtenBytes = EventTracing.GetEvents(bufferPtr, result);
                    if (!this.IsSuccess(writtenBytes, "Get events"))
                    {
                        return false;
                    }

                    events = Marshal.PtrToStringAnsi(bufferPtr, writtenBytes);
                    return true;
                }
                finally
                {
                    // The buffer is freed on every path after allocation, including a failed
                    // second call and an exception from the string conversion.
                    Marshal.FreeHGlobal(bufferPtr);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get events!");
            }

            return false;
        }

        public Boolean ClearEvents()
        {
            try
            {
                var result = EventTracing.ClearEvents();
                return this.IsSuccess(result, "Clear events");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to clear events.");
                return false;
            }
        }
        
        /// <summary>
        /// Zero and positive codes count as success; a negative code is logged with its
        /// TraceEventStatuses name, or as a bare number when the enum has no matching member.
        /// </summary>
        private Boolean IsSuccess(Int32 resultCode, String operationName)
        {
            if (resultCode < 0)
            {
                Log.Error($"Operation '{operationName}' failed with {resultCode} code ({(TraceEventStatuses)resultCode}).");
                return false;
            }

            return true;
        }
    }
}
