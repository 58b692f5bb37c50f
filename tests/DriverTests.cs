/*
 * The driver's jobs, one test each, through SOLNOTECQolsys linked to the panel stand-in over TLS on
 * loopback, driven as a host drives it.
 */
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Device.Qolsys;
using Xunit;

namespace SOLNOTEC.Tests;

public class DriverTests {

    [Fact]
    public void DiscoveryAddsPartitionsAndKnownZonesThenRefreshUpdatesThem() {

        // The Live constructor returns only after the first summary's "end" event, so the events
        // read below cover one whole discovery.
        using var live = new Live();

        var events = live.Events.ToList();
        Assert.Equal("begin", events.First());
        Assert.Equal("end", events.Last());
        Assert.Equal(new[] { "Qolsys.Partition.0", "Qolsys.Zone.1", "Qolsys.Zone.2", "Qolsys.Zone.3", "Qolsys.Partition.1", "Qolsys.Zone.5", "Qolsys.Zone.6", "Qolsys.Zone.7", "Qolsys.Zone.8" },
            events.Where(e => e.StartsWith("add ")).Select(e => e.Substring(4)));
        Assert.DoesNotContain(live.Qolsys.Zones, z => z.ZoneId == 4);
        Assert.Equal("Garage", live.Partition(1).Name);
        Assert.Equal(SOLNOTECSecuritySystemZoneType.Water, live.Zone(8).Kind.ZoneType);

        // refresh runs a second summary over the same link. The add count must stay at 9, so
        // devices that are already known are updated rather than added again.
        live.Qolsys.refresh();
        Live.Eventually(() => live.Count("end") == 2);
        Assert.Equal(9, live.Events.Count(e => e.StartsWith("add ")));
        // After two summaries, partition 0 is expected to have been updated exactly three times in
        // all.
        Assert.Equal(3, live.Count("update Qolsys.Partition.0"));

    }

    [Fact]
    public void ArmingAwayRunsTheExitDelayAndDisarmNeedsTheRightCode() {

        using var live = new Live();
        var partition = live.Partition(0);
        // The arming delegate takes the operation and a user code; arming Away is sent here with a
        // null code.
        var arming = partition.Capabilities.securitySystem.onSetArmingMode;

        arming(SOLNOTECSecuritySystemArmingOperation.Away, null);
        Live.Eventually(() => partition.Status == "ARMING_AWAY");
        Assert.Equal(SOLNOTECSecuritySystemArmingMode.Away, partition.Capabilities.securitySystem.armingMode);
        Assert.True(partition.Capabilities.securitySystem.isExitDelayActive);
        Live.Eventually(() => partition.Status == "ARM_AWAY");
        Assert.False(partition.Capabilities.securitySystem.isExitDelayActive);

        // This baseline shows which disarm attempts actually reach the panel. The empty code is
        // refused inside the driver and is checked without waiting, so that error must be reported
        // during the arming call itself. "0000" is sent on and rejected by the panel, so the count
        // grows by exactly one.
        var requests = live.Requests.Count;
        arming(SOLNOTECSecuritySystemArmingOperation.Disarm, "");
        Assert.Contains("error House Disarm requires the staff code.", live.Events);
        arming(SOLNOTECSecuritySystemArmingOperation.Disarm, "0000");
        Live.Eventually(() => live.Events.Contains("error House Error => Invalid usercode"));
        Assert.Equal(requests + 1, live.Requests.Count);

        arming(SOLNOTECSecuritySystemArmingOperation.Disarm, "1234");
        Live.Eventually(() => partition.Capabilities.securitySystem.armingMode == SOLNOTECSecuritySystemArmingMode.Disarmed);

    }

    [Fact]
    public void FireKeyRaisesAFireAlarmAndCancelClearsIt() {

        using var live = new Live();
        var partition = live.Partition(1);

        // The fire function button is pressed on partition 1, not partition 0.
        partition.Capabilities.securitySystem.onTriggerFunctionButton(QolsysPartition.cFire);
        Live.Eventually(() => partition.Capabilities.securitySystem.isFireAlarmActive);
        Assert.True(partition.Capabilities.securitySystem.isAlarmActive);
        Assert.False(partition.Capabilities.securitySystem.isBurglarAlarmActive);

        // The operator's send command injects a panel-side CANCEL alarm, which must clear both the
        // general and the fire alarm flags.
        live.Panel.Command("send {\"event\":\"alarm\",\"partitionId\":1,\"type\":\"CANCEL\"}");
        Live.Eventually(() => !partition.Capabilities.securitySystem.isAlarmActive);
        Assert.False(partition.Capabilities.securitySystem.isFireAlarmActive);

    }

    [Fact]
    public void ZoneEventFaultsTheZoneAndItsAreaZoneAndUpdatesThePartition() {

        using var live = new Live();
        var updates = live.Count("update Qolsys.Partition.0");

        live.Panel.Command("zone 1 Open");
        // Only the partition's extra update is waited for, and the zone state is then read at
        // once. The test therefore expects the zone and its area zone to be faulted before the
        // partition update is reported.
        Live.Eventually(() => live.Count("update Qolsys.Partition.0") == updates + 1);
        Assert.True(live.Zone(1).isOpen);
        Assert.Contains("update Qolsys.Zone.1", live.Events);
        var area = live.Partition(0).Capabilities.securitySystemAreaContainer.areas.Single();
        // The area's copy of a zone is identified by combining the partition and zone ids, as in
        // "Qolsys.Partition.0.Zone.1".
        var zone = area.Capabilities.securitySystemArea.zones.Single(z => z.ID == "Qolsys.Partition.0.Zone.1");
        Assert.True(zone.Capabilities.securitySystemZone.isFaulted);

    }

    [Fact]
    public void PartitionAlarmSetsSecureArm() {

        using var live = new Live();

        // The status arrives as the string "true", not as a JSON boolean.
        live.Panel.Command("send {\"event\":\"presentToken\",\"type\":\"partitionAlarm\",\"partitionId\":1,\"status\":\"true\"}");
        Live.Eventually(() => live.Partition(1).isSecureArm);
        Assert.False(live.Partition(0).isSecureArm);

    }

    [Fact]
    public void LinkLossMakesAllUnavailableUntilTheLinkIsBack() {

        using var live = new Live();

        // drop closes the link from the panel side, and every partition and zone must go
        // unavailable.
        live.Panel.Command("drop");
        Live.Eventually(() => live.Qolsys.Partitions.All(p => !p.isAvailable) && live.Qolsys.Zones.All(z => !z.isAvailable));

        // A second "end" means the driver linked again by itself and finished a new summary. Only
        // after that are all devices expected to be available again.
        Live.Eventually(() => live.Count("end") == 2);
        Assert.All(live.Qolsys.Partitions, p => Assert.True(p.isAvailable));
        Assert.All(live.Qolsys.Zones, z => Assert.True(z.isAvailable));

    }

}
