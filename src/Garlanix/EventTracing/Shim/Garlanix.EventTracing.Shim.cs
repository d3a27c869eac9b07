/*
 * Declares the P/Invoke surface of SyriTiaNativeLibrary.dll as cdecl entry points, plus
 * TraceEvent and TraceEvents, which describe event data through get-only properties. Every import
 * names the same file that GarlanixEventTracer registers, so once NativeLibraryRegistry has set its
 * resolver, these calls bind to the handle loaded from the platform subfolder. Most entry points
 * return an Int32 status where a negative value is an error. GetEvents doubles as a size query
 * when given length 0. AddEventWithAttributes is the only managed method: it builds the event text
 * by string concatenation and hands it to AddEventString.
 */
using System.Runtime.InteropServices;

namespace Garlanix.EventTracing.Shim;

/// <summary> Represents the shim for a SyriTia trace event.</summary>
public class TraceEvent
{
    /// <summary> Gets the name of the event.</summary>
    public String Name { get; }

    /// <summary> Gets the steady time of the event.</summary>
    public UInt64 SteadyTime { get; }

    /// <summary> Gets the event type.</summary>
    public Int32 Type { get; }

    /// <summary> Gets the trace identifier.</summary>
    public Int32 TraceId { get; }

    /// <summary> Gets the attributes of the event.</summary>
    public Dictionary<String, String> Attributes { get; }
}

/// <summary> Represents the shim for an IEnumerable of SyriTia trace events.</summary>
public class TraceEvents
{
    /// <summary> Gets the steady base time.</summary>
    public Int64 SteadyBase { get; }

    /// <summary> Gets the system base time.</summary>
    public Int64 SystemBase { get; }

    /// <summary> Gets the events in the trace events.</summary>
    public IEnumerable<TraceEvent> Events { get; }
}

/// <summary> The core shim for the native SyriTiaNativeLibrary garlanix.eventtracing.dll library functions.</summary>
public class EventTracing
{
    /// <summary> Creates the instance of the native EventTracing class.</summary>
    /// <param name="log_directory">The log directory.</param>
    /// <param name="enable_at_start">A Boolean value representing whether tracing should be enabled at application startup.</param>
    /// <param name="store_to_log">A Boolean value representing whether a log file should be created at application startup.</param>
    /// <remarks>Creates an instance of the native EventTracing class which may then be used in EventTracing.[Function] calls.
    /// This also creates the log file for the logging.</remarks>
#pragma warning disable CA2101
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "CreateInstance", CallingConvention = CallingConvention.Cdecl)]
    public static extern void CreateInstance(String log_directory, Boolean enable_at_start, Boolean store_to_log);

    /// <summary> Destroys the instance of the native EventTracing class.</summary>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "DestroyInstance", CallingConvention = CallingConvention.Cdecl)]
    public static extern void DestroyInstance();

    /// <summary> Determines if the instance of the native EventTracing class has been created.</summary>
    /// <returns>Boolean - True is the instance has been created.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "IsInstanceCreated", CallingConvention = CallingConvention.Cdecl)]
    public static extern Boolean IsInstanceCreated();

    /// <summary> Enables logging to the log file.</summary>
    /// <returns>Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "StartLogWriting", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 StartLogWriting();

    /// <summary> Disables logging to the log file.</summary>
    /// <returns>Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "StopLogWriting", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 StopLogWriting();

    /// <summary> Adds an event to the event data store.</summary>
    /// <param name="event_json">The string representation of an object containing event data;. e.g.:.
    ///                          '{"eventCategory": 1, "eventSubCategory": 2, "attr1": "attr1value", "attr2": attr2 }'.
    ///                          or.
    ///                          '{"event": ["eventCategory": 1, "eventSubCategory": 2], attributes: { {"attr1", "attr1value"}, {"attr2", "attr2value"} }'.
    /// </param>
    /// <param name="event_type">Bit-masked value that represents the event grouping:</param>
    /// <param name="trace_id">Bit-masked value used to indicate id and/or process along with why captured..
    /// Returns:
    /// Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.
    /// </returns>
    /// <remarks>The input trace identifier should start in the lower 16 bits for event identifiers.
    /// The upper 16 bits is reserved for he Garlanix Options+ product id creating that event.</remarks>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "AddEvent", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 AddEvent(String event_json, Int32 event_type, Int32 trace_id);

    /// <summary> Unique method for adding only an event with a string.</summary>
    /// <param name="event_json">The json string representing the event (it's not very json parser oriented).</param>
    /// <returns>Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "AddEventString", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 AddEventString(String event_json);

    /// <summary> Retrieves the event, or the number bytes to contain all events.</summary>
    /// <param name="events_chars">UTF8 encoded buffer to receive the event data. This buffer must be cleaned up by the caller.</param>
    /// <param name="len">The size of the output buffer in bytes.</param>
    /// <returns>Int32 - Positive means success and negative is plugin defined error condition.
    ///     When the input length is zero, then the completed json UTF8 encoded string is not returned and only the pre-encoded string length is returned.
    ///     Otherwise, the output events_chars will contains all events in a json document.
    ///     The return status is the number of bytes of the UTF8 encoded json string.  If both emitted attributes and dropped attributes are both zero, then an empty string of length zero is expected.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "GetEvents", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 GetEvents(IntPtr events_chars, Int32 len);

    /// <summary> Clear all events.</summary>
    /// <returns>Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "ClearEvents", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 ClearEvents();

    /// <summary> Toggle event tracing on and off. When on, newly added events will be saved and retrievable.</summary>
    /// <param name="enable"> Indicates if event tracing is on.</param>
    /// <returns>Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "EnableTracing", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 EnableTracing(Boolean enable);

    /// <summary> Gets a value that retrieves the tracing on/off setting.</summary>
    /// <returns>Int32 - 0 is off and 1 is on.
    ///     Negative value is plugin defined error condition (not related to native error).</returns>
    [DllImport("SyriTiaNativeLibrary.dll", EntryPoint = "IsTracingEnabled", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 IsTracingEnabled();

    /// <summary> Adds an event to the event data store.</summary>
    /// <param name="event_name">Character array value that represents the name of the event.</param>
    /// <param name="event_type">Bit-masked value that represents the event grouping:</param>
    /// Value | Event Grouping
    /// 1  | Lifecycle event category.
    /// 2  | Device event category.
    /// 3  | Action event category.
    /// 4  | Generic event category.
    /// 5  | Garlanix Sync event category.
    /// 6  | Garlanix Flow event category.
    /// <param name="trace_id">Bit-masked value used to indicate id and/or process along with why captured..
    /// Returns:
    /// Int32 - Positive means success and negative is plugin defined error condition.
    ///     For successful status, bits 8-16 are the TraceEventStatuses.
    /// </returns>
    public static Int32 AddEventWithAttributes(String event_name, Int32 event_type, Int32 trace_id, Dictionary<String, String> attributes)
    {
        // Stays true until the first attribute is written, so commas go only between pairs and
        // never before the first one.
        var addStart = true;
        // The outer object opened here is closed at the end of the method, after the optional
        // attributes block.
        var jsonEvent = "{";

        // The name is inserted between quotes, with its quotes and backslashes escaped.
        jsonEvent = jsonEvent + "\"eventName\": \"" + EscapeJson(event_name) + "\",";

        // Type and id are written as bare numbers, not quoted strings.
        jsonEvent = jsonEvent + "\"eventType\": " + event_type.ToString() + ",";

        jsonEvent = jsonEvent + "\"eventId\": " + trace_id.ToString();

        // A null dictionary throws NullReferenceException here; an empty one leaves out the
        // eventAttributes key entirely.
        if (attributes.Count > 0)
        {
            jsonEvent += ",\"eventAttributes\": {";
            // Pairs are written in the dictionary's enumeration order.
            foreach (var attr in attributes)
            {
                if (!addStart)
                {
                    // Prepended from the second pair on; with a = 1 and b = 2 the loop writes
                    // "a":"1" and then ,"b":"2".
                    jsonEvent += ",";
                }

                // Keys and values are both written inside quotes, so every attribute value reaches
                // the native side as a string.
                jsonEvent = jsonEvent + "\"" + EscapeJson(attr.Key) + "\":\"" + EscapeJson(attr.Value) + "\"";
                addStart = false;
            }

            // Closes the eventAttributes object; the outer object is still open at this point.
            jsonEvent += "}";
        }

        jsonEvent += "}";

        // For example, name "Start", type 1, id 7 and {k: v} produce {"eventName":
        // "Start","eventType": 1,"eventId": 7,"eventAttributes": {"k":"v"}}. The native status is
        // returned unchanged, with a negative value meaning an error.
        return AddEventString(jsonEvent);
    }

    /// <summary> Escapes the backslashes and quotes of a JSON string value; null stays null.</summary>
    private static String EscapeJson(String text)
    {
        return text?.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}

#pragma warning restore CA2101
