/*
 * The rules the driver's jobs rest on, through the live link: how partition statuses and zone
 * statuses change the flags, and how received bytes are framed into lines and characters.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

using SOLNOTEC.BaseClass;
using Xunit;

namespace SOLNOTEC.Tests;

public class RuleTests {

    [Fact]
    public void PartitionStatusesKeepAFireAlarmFromIntruderAndIgnoreUnknownOnes() {

        using var live = new Live();
        var partition = live.Partition(0);
        // Taking securitySystem by ref makes every later read go to the partition's current values
        // rather than to a snapshot taken here.
        ref var system = ref partition.Capabilities.securitySystem;

        live.Panel.Command("send {\"event\":\"alarm\",\"partitionId\":0,\"type\":\"FIRE\"}");
        // An INTRUDER status that arrives after a FIRE alarm must keep the fire flag and must not
        // set the burglar flag.
        live.Panel.Command("send {\"event\":\"PartitionUpdate\",\"partitionId\":0,\"status\":\"INTRUDER\"}");
        Live.Eventually(() => partition.Status == "INTRUDER");
        Assert.True(system.isAlarmActive);
        Assert.True(system.isFireAlarmActive);
        Assert.False(system.isBurglarAlarmActive);

        var updates = live.Count("update Qolsys.Partition.0");
        // Commands reach the panel in order, so by the time ENTRY_DELAY is seen, BOGUS has already
        // been handled. The lower-case "entry-delay" must be normalised to ENTRY_DELAY, the fire
        // flag must survive, and only one partition update is expected across the two sends.
        live.Panel.Command("send {\"event\":\"PartitionUpdate\",\"partitionId\":0,\"status\":\"BOGUS\"}");
        live.Panel.Command("send {\"event\":\"PartitionUpdate\",\"partitionId\":0,\"status\":\"entry-delay\"}");
        Live.Eventually(() => partition.Status == "ENTRY_DELAY");
        Assert.True(system.isEntryDelayActive);
        Assert.True(system.isFireAlarmActive);
        Live.Eventually(() => live.Count("update Qolsys.Partition.0") == updates + 1);

    }

    [Fact]
    public void ZoneStatusesSetAndClearOpenTamperAndMissing() {

        using var live = new Live();
        var door = live.Zone(1);

        // An Open status sets isOpen and the Opened state, but on zone 1 it leaves isOn false.
        live.Panel.Command("zone 1 Open");
        Live.Eventually(() => door.isOpen);
        Assert.False(door.isOn);
        Assert.Equal(SOLNOTECMoveState.Opened, door.state);

        // Tamper and Missing add to the Open state instead of replacing it.
        live.Panel.Command("zone 1 Tamper");
        live.Panel.Command("zone 1 Missing");
        Live.Eventually(() => door.isMissing);
        Assert.True(door.isOpen && door.isTampered);

        // Alarm clears missing but keeps tamper. Restored then clears both open and tamper and
        // turns isOn back on.
        live.Panel.Command("zone 1 Alarm");
        Live.Eventually(() => !door.isMissing);
        Assert.True(door.isTampered);

        live.Panel.Command("zone 1 Restored");
        Live.Eventually(() => !door.isOpen);
        Assert.False(door.isTampered);
        Assert.True(door.isOn);

        // The same Open status gives isOn true on zone 2, so the meaning of isOn depends on each
        // zone's kind.
        live.Panel.Command("zone 2 Open");
        Live.Eventually(() => live.Zone(2).isOpen);
        Assert.True(live.Zone(2).isOn);

    }

    [Fact]
    public void ALineSplitOverTwoReadsIsOneLine() {

        using var live = new Live();
        var line = Encoding.UTF8.GetBytes("{\"event\":\"InfoEvent\",\"infoEvent\":\"ZONE_EVENT\",\"info\":{\"zoneId\":2,\"status\":\"Open\"}}\n");

        // The first 20 bytes are written, then a 300 ms pause lets the driver read them alone. The
        // zone may open only once the rest of the line and its newline arrive.
        live.Panel.Write(line[..20]);
        Thread.Sleep(300);
        live.Panel.Write(line[20..]);
        Live.Eventually(() => live.Zone(2).isOpen);

    }

    [Fact]
    public void ACharacterSplitOverTwoReadsIsOneCharacterEvenWithCheckLoginBetween() {

        using var live = new Live();
        var line = Encoding.UTF8.GetBytes("{\"event\":\"InfoEvent\",\"infoEvent\":\"SENSOR_ADDED\",\"info\":{\"zoneId\":9,\"zoneType\":2,\"zoneDevicetype\":\"Motion\",\"DeviceName\":\"Küche\",\"PartNo\":1,\"partitionId\":1,\"Status\":\"Closed\"}}\n");
        // The split point is placed just after 0xC3, the UTF-8 lead byte of "ü", which is the only
        // non-ASCII character in the line. Its continuation byte goes with the second write.
        var split = Array.IndexOf(line, (byte)0xC3) + 1;

        live.Panel.Write(line[..split]);
        Thread.Sleep(300);
        // checkLogin opens a separate connection while half a character waits in the live link's
        // buffer. The test expects that buffer to be left untouched, so the name still decodes
        // whole.
        Assert.True(live.Qolsys.checkLogin("127.0.0.1", live.Port, Live.Token));
        live.Panel.Write(line[split..]);
        Live.Eventually(() => live.Qolsys.Zones.Any(z => z.ZoneId == 9));
        Assert.Equal("Küche", live.Zone(9).Name);
        Assert.Contains(live.Partition(1).Capabilities.securitySystemAreaContainer.areas.Single().Capabilities.securitySystemArea.zones, z => z.Name == "Küche");

    }

}
