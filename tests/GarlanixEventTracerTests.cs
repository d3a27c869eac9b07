/*
 * Drives GarlanixEventTracer and EventTracing as a caller does, through the native stand-in built
 * from stubs/. The native instance is one per process, so the tests run one at a time, each on its
 * own temporary log root, and end every tracer they open.
 */
using Garlanix.EventTracing.Shim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalbevan.Tests;

/// <summary>
/// Tests GarlanixEventTracer and EventTracing end to end: each test opens a tracer on its own root,
/// enables tracing with or without log writing, adds events, then checks the events read back as
/// JSON or the lines in the log file. xUnit builds a new instance of this class for each test, so
/// the field gives each test a fresh folder, and Dispose deletes that folder afterwards. Some tests
/// check the lifecycle: Create, Destroy and Dispose, and calls made before an instance exists.
/// </summary>
public sealed class GarlanixEventTracerTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the folder name is a unique single
    /// path segment.
    /// </summary>
    private readonly String _root = Path.Combine(Path.GetTempPath(), "GarlanixEventTracerTests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Some tests never create the folder, such as the registry test, so deletion is guarded;
        // recursive delete also removes the EventLog files.
        if (Directory.Exists(this._root))
        {
            Directory.Delete(this._root, true);
        }
    }

    [Fact]
    public void EnabledTracerReadsBackEveryAddedEvent()
    {
        using var tracer = new GarlanixEventTracer(this._root);
        Assert.Same(tracer, GarlanixEventTracer.Instance);

        Assert.True(tracer.EnableTracing(true, true));
        Assert.True(tracer.IsCreated);
        // Turning log writing on creates the EventLog subfolder under the root.
        Assert.True(Directory.Exists(Path.Combine(this._root, "EventLog")));

        Assert.True(tracer.AddEvent("Start", GarlanixEventTracerEventType.Lifecycle, (GarlanixEventTracerEventId)1));
        Assert.True(tracer.AddEvent("Click", GarlanixEventTracerEventType.Action, (GarlanixEventTracerEventId)2));
        var attributes = new Dictionary<String, String> { ["a"] = "1", ["b"] = "2" };
        // AddEventWithAttributes returns a raw Int32 status: zero or more is success, and a
        // negative number is one of the TraceEventStatuses values.
        Assert.True(EventTracing.AddEventWithAttributes("Sync", (Int32)GarlanixEventTracerEventType.GarlanixSync, 3, attributes) >= 0);

        Assert.True(tracer.TryGetEvents(out var events));
        // Events come back in the order they were added. Each eventType is the enum number, so
        // Lifecycle is 1, Action is 3 and GarlanixSync is 5. Attribute keys keep their insertion
        // order.
        Assert.Equal(
            "[{\"eventName\": \"Start\",\"eventType\": 1,\"eventId\": 1}," +
            "{\"eventName\": \"Click\",\"eventType\": 3,\"eventId\": 2}," +
            "{\"eventName\": \"Sync\",\"eventType\": 5,\"eventId\": 3,\"eventAttributes\": {\"a\":\"1\",\"b\":\"2\"}}]",
            events);
    }

    [Fact]
    public void EventWithNoAttributesHasNoAttributesObject()
    {
        using var tracer = new GarlanixEventTracer(this._root);
        Assert.True(tracer.EnableTracing(true, false));

        Assert.True(EventTracing.AddEventWithAttributes("Idle", (Int32)GarlanixEventTracerEventType.Generic, 9, new Dictionary<String, String>()) >= 0);

        Assert.True(tracer.TryGetEvents(out var events));
        // An empty dictionary produces no eventAttributes member at all, not an empty object.
        Assert.Equal("[{\"eventName\": \"Idle\",\"eventType\": 4,\"eventId\": 9}]", events);
    }

    [Fact]
    public void QuotesAndBackslashesInEventTextAreEscaped()
    {
        using var tracer = new GarlanixEventTracer(this._root);
        Assert.True(tracer.EnableTracing(true, false));

        var attributes = new Dictionary<String, String> { ["path \"a\""] = "C:\\logs\\" };
        Assert.True(EventTracing.AddEventWithAttributes("Say \"hi\"", (Int32)GarlanixEventTracerEventType.Generic, 9, attributes) >= 0);

        Assert.True(tracer.TryGetEvents(out var events));
        // The text is parsed rather than compared, so the test proves the quotes and backslashes
        // round-trip without fixing the exact escape sequences.
        using var document = System.Text.Json.JsonDocument.Parse(events);
        var saved = document.RootElement[0];
        Assert.Equal("Say \"hi\"", saved.GetProperty("eventName").GetString());
        Assert.Equal("C:\\logs\\", saved.GetProperty("eventAttributes").GetProperty("path \"a\"").GetString());
    }

    [Fact]
    public void LogFileHoldsOnlyEventsAddedWhileLogging()
    {
        // The file is read only after the tracer is disposed at the end of this block.
        using (var tracer = new GarlanixEventTracer(this._root))
        {
            Assert.True(tracer.EnableTracing(true, true));
            Assert.True(tracer.AddEvent("Logged", GarlanixEventTracerEventType.Generic, (GarlanixEventTracerEventId)1));
            // Tracing stays on while log writing is switched off, so the second event is kept in
            // memory but never reaches the file.
            Assert.True(tracer.EnableTracing(true, false));
            Assert.True(tracer.AddEvent("NotLogged", GarlanixEventTracerEventType.Generic, (GarlanixEventTracerEventId)2));
        }

        var logFile = Assert.Single(Directory.GetFiles(Path.Combine(this._root, "EventLog")));
        // The log holds one line per event, with the same object shape as read-back but without
        // array brackets or commas.
        Assert.Equal(new[] { "{\"eventName\": \"Logged\",\"eventType\": 4,\"eventId\": 1}" }, File.ReadAllLines(logFile));
    }

    [Fact]
    public void LogWritingStartsAgainOnARecreatedInstance()
    {
        using (var tracer = new GarlanixEventTracer(this._root))
        {
            Assert.True(tracer.EnableTracing(true, true));
            // Destroy clears the logging flag. The single file holding only "Again" shows that
            // writing resumes once tracing is enabled again.
            Assert.True(tracer.Destroy());
            Assert.False(tracer.IsLoggingEnabled);

            Assert.True(tracer.EnableTracing(true, true));
            Assert.True(tracer.AddEvent("Again", GarlanixEventTracerEventType.Generic, (GarlanixEventTracerEventId)1));
        }

        var logFile = Assert.Single(Directory.GetFiles(Path.Combine(this._root, "EventLog")));
        Assert.Equal(new[] { "{\"eventName\": \"Again\",\"eventType\": 4,\"eventId\": 1}" }, File.ReadAllLines(logFile));
    }

    [Fact]
    public void ClearedEventsAreNotReadBack()
    {
        using var tracer = new GarlanixEventTracer(this._root);
        Assert.True(tracer.EnableTracing(true, false));
        Assert.True(tracer.AddEvent("Gone", GarlanixEventTracerEventType.Device, (GarlanixEventTracerEventId)1));

        Assert.True(tracer.ClearEvents());

        // After clearing, TryGetEvents reports false with null rather than an empty array.
        Assert.False(tracer.TryGetEvents(out var events));
        Assert.Null(events);
    }

    [Fact]
    public void DisposeDestroysTheNativeInstance()
    {
        var tracer = new GarlanixEventTracer(this._root);
        Assert.True(tracer.Create());
        Assert.True(EventTracing.IsInstanceCreated());

        // Dispose is called directly so the tracer's state can still be checked afterwards.
        tracer.Dispose();

        Assert.False(tracer.IsCreated);
        Assert.False(EventTracing.IsInstanceCreated());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    public void MissingRootIsRejected(String root)
    {
        // An empty root is rejected with the same exception as null.
        Assert.Throws<ArgumentNullException>(() => new GarlanixEventTracer(root));
    }

    [Fact]
    public void CallsOutsideTheInstanceLifetimeFail()
    {
        using var tracer = new GarlanixEventTracer(this._root);

        // Before Create, these calls return false rather than throwing.
        Assert.False(tracer.ClearEvents());
        Assert.False(tracer.AddEvent("Early", GarlanixEventTracerEventType.Generic, (GarlanixEventTracerEventId)1));

        Assert.True(tracer.Create());
        // A second Create fails while an instance exists, and the existing instance stays.
        Assert.False(tracer.Create());
        Assert.True(tracer.IsCreated);
    }

    [Fact]
    public void RegisteringAMissingLibraryFails()
    {
        // Registering a library file that does not exist returns false.
        Assert.False(NativeLibraryRegistry.Instance.RegisterLibrary(typeof(GarlanixEventTracer).Assembly, "Missing.dll"));
    }
}
