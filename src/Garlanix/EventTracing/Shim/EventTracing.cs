/*
 * Declares the native entry points of a tracing library and a managed helper that turns one event
 * into JSON text. AddEventWithAttributes builds the JSON by string concatenation and passes it to
 * AddEventString, returning that call's status. GarlanixEventTracer treats a negative Int32 from
 * the status-returning calls as a failure. TraceEvent and TraceEvents are read-only shapes for
 * event data.
 */
namespace Garlanix.EventTracing.Shim
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public class TraceEvent
    {
        public String Name { get; }

        public UInt64 SteadyTime { get; }

        public Int32 Type { get; }

        public Int32 TraceId { get; }

        public Dictionary<String, String> Attributes { get; }
    }

    public class TraceEvents
    {
        public Int64 SteadyBase { get; }

        public Int64 SystemBase { get; }

        public IEnumerable<TraceEvent> Events { get; }
    }

    public class EventTracing
    {
        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CreateInstance(String log_directory, Boolean enable_at_start, Boolean store_to_log);

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyInstance();

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean IsInstanceCreated();

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 StartLogWriting();

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 StopLogWriting();

        /// <summary>
        /// CharSet.Ansi marshals the managed strings as null-terminated bytes in the system ANSI
        /// code page.
        /// </summary>
        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern Int32 AddEvent(String event_json, Int32 event_type, Int32 trace_id);

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern Int32 AddEventString(String event_json);

        /// <summary>
        /// GarlanixEventTracer.TryGetEvents calls this twice: first with IntPtr.Zero and 0 to read
        /// the needed byte count, then with a buffer of that size, treating the result as the
        /// number of bytes written.
        /// </summary>
        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetEvents(IntPtr events_chars, Int32 len);

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ClearEvents();

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableTracing(Boolean enable);

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 IsTracingEnabled();

        /// <summary>
        /// Serializes name, type, trace id and any attributes into one JSON object. attributes must
        /// not be null, because its Count is read before anything else. Example: name a"b, type 1,
        /// trace 7 and attributes {k: v} give
        /// {"name":"a\"b","type":1,"trace_id":7,"attributes":{"k":"v"}}.
        /// </summary>
        public static Int32 AddEventWithAttributes(String event_name, Int32 event_type, Int32 trace_id, Dictionary<String, String> attributes)
        {
            var event_json = "{";
            // A null event_name escapes to null, which concatenation turns into an empty string,
            // giving "name":"".
            event_json = event_json + "\"name\":\"" + EscapeJson(event_name) + "\",";
            event_json = event_json + "\"type\":" + event_type.ToString() + ",";
            event_json = event_json + "\"trace_id\":" + trace_id.ToString();

            // With an empty dictionary the attributes key is left out, e.g.
            // {"name":"x","type":1,"trace_id":7}.
            if (attributes.Count > 0)
            {
                var first = true;
                event_json += ",\"attributes\":{";
                foreach (var pair in attributes)
                {
                    // first suppresses the separator before the first pair, so commas fall only
                    // between pairs.
                    if (!first)
                    {
                        event_json += ",";
                    }

                    // Values are always written as JSON strings, and a null key or value becomes
                    // an empty string.
                    event_json += "\"" + EscapeJson(pair.Key) + "\":\"" + EscapeJson(pair.Value) + "\"";
                    first = false;
                }

                event_json += "}";
            }

            event_json += "}";
            return AddEventString(event_json);
        }

        /// <summary> Escapes the backslashes and quotes of a JSON string value; null stays null.</summary>
        private static String EscapeJson(String text)
        {
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added before each quote would itself be doubled.
            return text?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
