/*
 * Exposes the native event-tracing library to managed code. EventTracing declares its C entry
 * points. It also adds a helper that builds one event as JSON text from a name, type, trace id and
 * string attributes, then hands that text to AddEventString. TraceEvent and TraceEvents only
 * describe the shape of events as get-only properties, and no code here fills them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using static Garlanix.EventTracing.Strings.String;

#pragma warning disable CS1591 //Missing XML comment for publicly visible type or member 'identifier'

namespace Garlanix.EventTracing.Shim
{
    public class TraceEvent
    {
        public String Name { get; }

        public UInt64 SteadyTime { get; }

        public Int32 Type { get; }

        public Int32 TraceId { get; }

        public Dictionary<String, String> Attributes { get; }
    };

    public class TraceEvents
    {
        public Int64 SteadyBase { get; }

        public Int64 SystemBase { get; }

        public IEnumerable<TraceEvent> Events { get; }
    }

    /// <summary>
    /// Every import names the same library file, which is also the key NativeLibraryRegistry uses
    /// to map the import to an already loaded handle. Int32 results are statuses, and callers treat
    /// a negative value as failure.
    /// </summary>
    public class EventTracing
    {
        #region C API

        /// <summary>
        /// Boolean parameters and returns use the default P/Invoke marshalling as a 4-byte Win32
        /// BOOL.
        /// </summary>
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
        /// CharSet.Ansi makes the runtime pass the strings as narrow single-byte text, so the
        /// native side receives char pointers, not UTF-16.
        /// </summary>
        [DllImport("SyriTiaNativeLibrary.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AddEvent(String event_json, Int32 event_type,  Int32 trace_id);

        [DllImport("SyriTiaNativeLibrary.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AddEventString(String event_json);

        /// <summary>
        /// This is called first with a zero pointer and zero length to learn the needed byte count,
        /// then again with a buffer of that size, as GarlanixEventTracer.TryGetEvents does.
        /// </summary>
        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetEvents(IntPtr events_chars, Int32 len);

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 ClearEvents();

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 EnableTracing(Boolean enable);

        [DllImport("SyriTiaNativeLibrary.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 IsTracingEnabled();

        #endregion

        #region Utils

        /// <summary>
        /// Builds the text by string concatenation. Name, type and trace id always appear, and the
        /// attributes block is added only when the dictionary has entries. Attributes must not be
        /// null, because Count is read directly.
        /// </summary>
        public static Int32 AddEventWithAttributes(String event_name, Int32 event_type, Int32 trace_id, Dictionary<String, String> attributes)
        {
            var first = true;

            var event_json = EVENTS_ARRAY_JSON_BEGIN;

            event_json += $"{{{JSON_NAME}:{JSON_START_VALUE}{EscapeJson(event_name)}{JSON_END_VALUE},";

            event_json += JSON_EVENT_TYPE + ":" + event_type.ToString() + ",";

            event_json += JSON_TRACE_ID + ":" + trace_id.ToString();

            if (attributes.Count > 0)
            {
                event_json += "," + JSON_ATTRIBUTES_BEGIN;

                foreach(var kv in attributes)
                {
                    // The first flag keeps a comma out of the first pair, so two attributes yield
                    // pair,pair with no leading or trailing comma.
                    if (first == false)
                    {
                        event_json += ",";
                    }

                    event_json += JSON_ATTRIBUTE_DELIMITER + EscapeJson(kv.Key) + JSON_ATTRIBUTE_KEY_VALUE_DELIMITER + EscapeJson(kv.Value) + JSON_ATTRIBUTE_DELIMITER;

                    first = false;
                }

                event_json += JSON_ATTRIBUTES_END;
            }

            event_json += JSON_EVENT_END;

            return EventTracing.AddEventString(event_json);
        }

        /// <summary> Escapes the backslashes and quotes of a JSON string value; null stays null.</summary>
        private static String EscapeJson(String text)
        {
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // inserted before each quote would itself be doubled, so a"b would become a\\"b
            // instead of a\"b.
            return text?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        #endregion
    }
}
