/*
 * What needs no panel: the interlock list, the API name of an entity, the wire requests and
 * readers, the sensor taxonomy and the receive queue.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;

using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Device.Qolsys;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests;

public class UnitTests {

    /// <summary>
    /// An empty owner is enough to construct the interlock list.
    /// </summary>
    private class Owner : ICPLLCOwner { }

    [Fact]
    public void InterlockListKeepsTheLastModeAsCurrent() {

        var console = new ConcurrentQueue<string>();
        var modes = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes", onConsole = console.Enqueue }, "mode");

        // Current is empty before any mode is set and then holds the last mode. Construction and
        // the two setMode calls write three console lines in total.
        Assert.Equal(string.Empty, modes.Current);
        modes.setMode("Day");
        modes.setMode("Night");
        Assert.Equal("Night", modes.Current);
        Assert.Equal(3, console.Count);

    }

    [Fact]
    public void WebConfigurableIsNamedByItsApiAttribute() {

        Assert.Equal("webConfigurable", typeof(SOLNOTECWebConfigurable).GetCustomAttribute<SOLNOTECApiAttribute>().Name);

    }

    [Fact]
    public void MessagesBuildOneLineRequestsAndReadMissingFieldsSafely() {

        // An empty usercode is left out, a delay of 0 is kept, and bypass true is written as the
        // string "true".
        var arming = JObject.Parse(QolsysMessage.arming("t", 1, "ARM_AWAY", "", 0, true));
        Assert.Equal("PartitionUpdate", (string)arming["action"]);
        Assert.Equal("ARM_AWAY", (string)arming["event"]);
        Assert.Equal(0, (int)arming["delay"]);
        Assert.Equal("true", (string)arming["bypass"]);
        Assert.Null(arming["usercode"]);
        // A null delay and a false bypass are both left out of the request.
        var disarm = JObject.Parse(QolsysMessage.arming("t", 0, "DISARM", "1234", null, false));
        Assert.Equal("1234", (string)disarm["usercode"]);
        Assert.Null(disarm["delay"]);
        Assert.Null(disarm["bypass"]);
        // Requests must contain no newline, because a newline ends a line on the wire.
        Assert.DoesNotContain("\n", QolsysMessage.summary("t") + QolsysMessage.alarm(null, 0, "FIRE"));
        // A null token is written as an empty string.
        Assert.Equal("", (string)JObject.Parse(QolsysMessage.alarm(null, 0, "FIRE"))["token"]);

        var o = JObject.Parse("{\"n\":\"12\",\"x\":\"1.5\",\"f\":\"TRUE\",\"z\":null}");
        // number accepts only whole-number strings, so "1.5" and a missing key both give null.
        // flag matches "TRUE" regardless of case and gives false for "12". text gives "" for a
        // null value or a null object.
        Assert.Equal(12, QolsysMessage.number(o, "n"));
        Assert.Null(QolsysMessage.number(o, "x"));
        Assert.Null(QolsysMessage.number(o, "missing"));
        Assert.True(QolsysMessage.flag(o, "f"));
        Assert.False(QolsysMessage.flag(o, "n"));
        Assert.Equal("", QolsysMessage.text(o, "z"));
        Assert.Equal("", QolsysMessage.text(null, "n"));

    }

    [Fact]
    public void ZoneKindIsFoundByDeviceTypeThenByNumberElseNull() {

        // A known device type decides the kind even when the number points elsewhere, as
        // "smokedetector" with 1 gives smoke. "Keyfob" is not matched by device type, so the
        // number decides: 1 gives contact, and 99 gives null.
        Assert.Equal(QolsysSenses.smoke, QolsysZoneKind.of(1, "smokedetector").Senses);
        Assert.Equal(QolsysSenses.contact, QolsysZoneKind.of(1, "Keyfob").Senses);
        Assert.Equal("Closed", QolsysZoneKind.of(null, "Door_Window").TextOn);
        Assert.Null(QolsysZoneKind.of(99, "Keyfob"));
        Assert.Null(QolsysZoneKind.of(null, null));

    }

    [Fact]
    public void QueueHandsOnInOrderAndRefusesWhenFull() {

        var handled = new ConcurrentQueue<int>();
        var busy = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        using var queue = new PCQueue<int>("test", ThreadPriority.Normal, 2);
        queue.onDequeued = item => { busy.Set(); release.Wait(); handled.Enqueue(item); };

        Assert.True(queue.TryEnqueue(1));
        // Waiting until item 1's handler is running guarantees that item 1 has left the queue.
        // Items 2 and 3 then fill the capacity of two and item 4 is refused. Without this wait,
        // item 1 could still count against the capacity and item 3 would be refused.
        Assert.True(busy.Wait(5000));
        Assert.True(queue.TryEnqueue(2));
        Assert.True(queue.TryEnqueue(3));
        Assert.False(queue.TryEnqueue(4));
        // Releasing the blocked handler lets all three items run, in the order they were enqueued.
        release.Set();
        Live.Eventually(() => handled.Count == 3);
        Assert.Equal(new[] { 1, 2, 3 }, handled.ToArray());

    }

}
