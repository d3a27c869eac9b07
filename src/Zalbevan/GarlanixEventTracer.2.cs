/*
 * Manages one native tracing instance for a service and turns every native status into a Boolean,
 * logging failures instead of throwing. The constructor registers the native library and publishes
 * the object as the static Instance. Create makes the native instance in a traces subfolder with
 * tracing and log writing off, and EnableTracing creates it on demand before switching both.
 * IsCreated, IsTracingEnabled and IsLoggingEnabled mirror native state that is read back after
 * each change. AddEvent, TryGetEvents and ClearEvents forward to the native calls, and Dispose
 * runs Destroy.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Garlanix.EventTracing.Shim;

namespace Zalbevan
{
    public sealed class GarlanixEventTracer : IDisposable
    {
        /// <summary>
        /// Set by each constructor call, so the last tracer built wins; Dispose does not clear it.
        /// </summary>
        private static GarlanixEventTracer _instance;

        public static GarlanixEventTracer Instance
        {
            get => _instance;
            private set => _instance = value;
        }

        private readonly String _LogDirectoryPath;

        public Boolean IsCreated { get; private set; }

        public Boolean IsTracingEnabled { get; private set; }

        public Boolean IsLoggingEnabled { get; private set; }

        public GarlanixEventTracer(String serviceLogDirectoryPath)
        {
            if (String.IsNullOrEmpty(serviceLogDirectoryPath))
            {
                // An empty string also throws ArgumentNullException, not only null.
                throw new ArgumentNullException("serviceLogDirectoryPath");
            }

            this._LogDirectoryPath = Path.Combine(serviceLogDirectoryPath, "traces");

            // The Boolean result is not checked. A failed registration is only logged, and native
            // calls then rely on the runtime's default lookup.
            NativeLibraryRegistry.Instance.RegisterLibrary(Assembly.GetExecutingAssembly(), "SyriTiaNativeLibrary.dll");

            GarlanixEventTracer.Instance = this;
        }

        public void Dispose()
        {
            this.Destroy();
        }

        public Boolean Create()
        {
            try
            {
                // A second Create logs an error yet returns true, since the instance already
                // exists.
                if (this.IsCreated)
                {
                    Logger.Error($"{nameof(GarlanixEventTracer)} instance is already created");
                    return true;
                }

                if (!Directory.Exists(this._LogDirectoryPath))
                {
                    Directory.CreateDirectory(this._LogDirectoryPath);
                }

                // Passes false for both enable_at_start and store_to_log, which leaves tracing and
                // log writing to EnableTracing.
                EventTracing.CreateInstance(this._LogDirectoryPath, false, false);

                // IsCreated comes from the native side rather than from the call returning,
                // because CreateInstance reports nothing.
                this.IsCreated = EventTracing.IsInstanceCreated();

                if (!this.IsCreated)
                {
                    Logger.Error($"{nameof(GarlanixEventTracer)} instance creation failed");
                }
                else
                {
                    Logger.Trace($"{nameof(GarlanixEventTracer)} instance created");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(GarlanixEventTracer)} instance creation failed");
                return false;
            }
            return this.IsCreated;
        }

        public Boolean Destroy()
        {
            try
            {
                // Destroying an instance that was never created counts as success.
                if (!this.IsCreated)
                {
                    Logger.Trace($"GarlanixEventTracer instance not created");
                    return true;
                }

                EventTracing.DestroyInstance();

                // IsCreated is re-read after destruction, and the method returns true only when
                // the native side reports no instance.
                if ((this.IsCreated = EventTracing.IsInstanceCreated()) != false)
                {
                    Logger.Error(nameof(GarlanixEventTracer) + " instance destruction failed");
                }
                else
                {
                    // A new native instance starts with tracing and log writing off.
                    this.IsTracingEnabled = false;
                    this.IsLoggingEnabled = false;
                    Logger.Trace($"{nameof(GarlanixEventTracer)} instance destroyed");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(GarlanixEventTracer)} instance destruction failed");
                return false;
            }

            return this.IsCreated == false;
        }

        public Boolean AddEvent(String eventName, GarlanixEventTracerEventType eventType, GarlanixEventTracerEventId eventId)
        {
            try
            {
                // Events added before Create are dropped, yet the call reports true.
                if (this.IsCreated == false)
                {
                    return true;
                }

                // eventName goes unchanged into the native event_json argument, and both enums are
                // cast to their Int32 values.
                var status = EventTracing.AddEvent(eventName, (Int32)eventType, (Int32)eventId);

                return this.IsSuccess(status, $"{nameof(EventTracing)}.{nameof(EventTracing.AddEvent)}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(GarlanixEventTracer)}.{nameof(this.AddEvent)} failed");
                return false;
            }
        }

        public Boolean EnableTracing(Boolean enableTracing, Boolean enableLogging)
        {
            Boolean ok = false;

            try
            {
                // Lazily creates the native instance, so EnableTracing can be the first call after
                // construction.
                if (this.IsCreated == false)
                {
                    if (this.Create() == false)
                    {
                        return false;
                    }
                }

                var result = EventTracing.EnableTracing(enableTracing);

                if (this.IsSuccess(result, $"{nameof(this.EnableTracing)}.{nameof(EventTracing.EnableTracing)}") == false)
                {
                    return false;
                }

                // The state is read back rather than assumed. If it differs from the request, the
                // method fails even though the native call reported success.
                this.IsTracingEnabled = EventTracing.IsTracingEnabled() > 0;

                if (this.IsTracingEnabled != enableTracing)
                {
                    Logger.Error($"{nameof(GarlanixEventTracer)}.{nameof(this.EnableTracing)} == {enableTracing} failed");
                    return false;
                }

                // From here on, ok reflects the log-writing step. If logging already matches the
                // request, no native call is made and the result stays true, for example when
                // logging is requested on and is already on.
                ok = true;

                if (enableLogging && (this.IsLoggingEnabled == false))
                {
                    result = EventTracing.StartLogWriting();

                    ok = this.IsSuccess(result, nameof(EventTracing.StartLogWriting));

                    this.IsLoggingEnabled = ok;
                }
                else if ((enableLogging == false) && this.IsLoggingEnabled)
                {
                    result = EventTracing.StopLogWriting();

                    ok = this.IsSuccess(result, nameof(EventTracing.StopLogWriting));

                    // Log writing is marked off even if StopLogWriting returned a negative status.
                    this.IsLoggingEnabled = false;
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(GarlanixEventTracer)}.{nameof(this.EnableTracing)} failed");
                return false;
            }

            return ok;
        }

        public Boolean TryGetEvents(out String events)
        {
            Boolean ok = false;

            events = null;

            try
            {
                // The size query passes a zero pointer and zero length. A negative result is a
                // failure, and zero is treated as no events.
                var requiredSize = EventTracing.GetEvents(IntPtr.Zero, 0);

                if (this.IsSuccess(requiredSize, $"{nameof(EventTracing)}.{nameof(EventTracing.GetEvents)}") == false)
                {
                    return false;
                }

                if (requiredSize == 0)
                {
                    Logger.Error($"{nameof(GarlanixEventTracer)}.{nameof(this.TryGetEvents)} no events retrieved");
                    return false;
                }

                var events_ptr = IntPtr.Zero;

                try
                {
                    // AllocHGlobal throws OutOfMemoryException instead of returning a zero
                    // pointer, so this catch is the only allocation check.
                    events_ptr = Marshal.AllocHGlobal(requiredSize);
                }
                catch (OutOfMemoryException ex)
                {
                    Logger.Error(ex, $"{nameof(Marshal)}.{nameof(Marshal.AllocHGlobal)} out of memory");
                    return false;
                }

                try
                {
                    var status = EventTracing.GetEvents(events_ptr, requiredSize);

                    if (this.IsSuccess(status, $"{nameof(EventTracing)}.{nameof(EventTracing.GetEvents)}") == false)
                    {
                        return false;
                    }

                    // The second call's status is the byte count to read, so the text is copied by
                    // length and needs no terminating zero. For example, status 120 copies 120
                    // bytes.
                    events = Marshal.PtrToStringAnsi(events_ptr, status);

                    ok = true;
                }
                finally
                {
                    // Runs on every path after allocation, including the early return when the
                    // second call fails.
                    Marshal.FreeHGlobal(events_ptr);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(GarlanixEventTracer)}.{nameof(this.TryGetEvents)} failed");
                return false;
            }

            return ok;
        }

        public Boolean ClearEvents()
        {
            try
            {
                // Like TryGetEvents and unlike AddEvent, this does not check IsCreated first.
                var status = EventTracing.ClearEvents();

                return this.IsSuccess(status, $"{nameof(EventTracing)}.{nameof(EventTracing.ClearEvents)}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(GarlanixEventTracer)}.{nameof(this.ClearEvents)} failed");
                return false;
            }
        }

        private Boolean IsSuccess(Int32 code, String functionName)
        {
            // Zero and positive codes count as success, so a byte count from GetEvents passes.
            if (code >= 0)
            {
                return true;
            }

            // Casting to TraceEventStatuses names the status in the log, and a code with no
            // matching member prints as its number.
            Logger.Error($"{nameof(GarlanixEventTracer)} function {functionName} failed with code {code} (status {(TraceEventStatuses)code})");

            return false;
        }
    }
}
