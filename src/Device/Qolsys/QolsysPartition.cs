/*
 * Keeps one alarm panel partition's arming, delay and alarm flags in step with status and trigger
 * messages, and turns controller arming requests and function-key presses into calls on the owning
 * device. The constructor declares the capabilities and wires the arming and function-button
 * callbacks. processDetail, processStatus and processTrigger then update the shared
 * security-system record. The status and trigger handlers report whether anything visible changed
 * by comparing a text snapshot taken before and after. Zone state arrives as QolsysZone objects
 * and is mirrored into child zone devices held under the single area device, guarded by a lock on
 * the zone dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Device.Qolsys;

/// <summary>
/// Model for one Qolsys partition. A partition maps onto two devices:
/// a SOLNOTECSecuritySystemDevice (the arming/keypad surface) and a child
/// SOLNOTECSecurityAreaDevice that holds the zones.
/// </summary>
public class QolsysPartition : SOLNOTECSecuritySystemDevice {

    /// <summary>
    /// Emulated function keys, named in the Qolsys vocabulary.
    /// </summary>
    public const string cPolice = "POLICE";
    /// <inheritdoc cref="cPolice"/>
    public const string cFire = "FIRE";
    /// <inheritdoc cref="cPolice"/>
    public const string cAuxiliary = "AUXILIARY";

    /// <summary>
    /// The single area device exposed through the area container; its zone list is rebuilt by
    /// processZones from _zoneDevices.
    /// </summary>
    private readonly SOLNOTECSecurityAreaDevice _areaDevice = new();
    /// <summary>
    /// Zone devices keyed by panel zone id; also the lock object for every read and write of the
    /// zone set.
    /// </summary>
    private readonly Dictionary<int, SOLNOTECSecurityZoneDevice> _zoneDevices = new();

    private SOLNOTECQolsys _owner;
    private int _partitionId;
    private bool _isSecureArm;
    /// <summary>
    /// Normalized status: trimmed, upper-cased, with hyphens turned into underscores by
    /// processStatus; empty until the first status arrives.
    /// </summary>
    private string _Status = string.Empty;

    public QolsysPartition(SOLNOTECQolsys owner, int id, string name) {

        this._owner = owner;
        this._partitionId = id;

        // Gives ids such as Qolsys.Partition.0 for partition 0; the area and zone device ids are
        // built from this one.
        this.ID = $"Qolsys.Partition.{id}";
        this.Name = QolsysPartition.resolveName(id, name);
        this.Address = owner.Address;
        this.Manufacturer = SOLNOTECQolsys.cManufacturer;
        this.Model = "IQ Panel 4";

        this.hasPolling = false;

        // Taken by ref so the assignments below write into the device's own capability record
        // rather than into a local copy.
        ref var cSecuritySystem = ref this.Capabilities.securitySystem;

        cSecuritySystem.hasEmulatedIndicatorLights = false;
        cSecuritySystem.hasCustomArmingMode = false;
        cSecuritySystem.hasSetCustomArmingMode = false;
        cSecuritySystem.hasIsPowerFailure = false;
        cSecuritySystem.hasIsReady = false;
        cSecuritySystem.hasIsTamperAlarmActive = false;
        cSecuritySystem.hasIsTelcoFailure = false;
        cSecuritySystem.customArmingOperations = [];
        cSecuritySystem.supportedArmingOperations = [
            SOLNOTECSecuritySystemArmingOperation.Disarm,
            SOLNOTECSecuritySystemArmingOperation.Away,
            SOLNOTECSecuritySystemArmingOperation.AwayInstant,
            SOLNOTECSecuritySystemArmingOperation.ForceAway,
            SOLNOTECSecuritySystemArmingOperation.Stay
        ];
        // Each key is one of the constants above, which is also the exact string onSimplTrigger
        // forwards to the panel; all three share the same 3000 hold time.
        cSecuritySystem.emulatedFunctionButtons = new() {
            { cPolice, new() { Label = "Police", HoldTime = 3000, Icon = SOLNOTECSecuritySystemFunctionButtonIcon.Police } },
            { cFire, new() { Label = "Fire", HoldTime = 3000, Icon = SOLNOTECSecuritySystemFunctionButtonIcon.Fire } },
            { cAuxiliary, new() { Label = "Medical", HoldTime = 3000, Icon = SOLNOTECSecuritySystemFunctionButtonIcon.Ambulance } }
        };

        cSecuritySystem.onSetArmingMode = this.OnSimplArmingOperation;
        cSecuritySystem.onTriggerFunctionButton = this.onSimplTrigger;

        this._areaDevice.ID = this.ID + "_areadevice";
        this._areaDevice.Name = this.Name;

        ref var cSAC = ref this.Capabilities.securitySystemAreaContainer;

        // The partition exposes exactly one area, so every zone of the partition lands in that
        // area; arming through the area is turned off and goes only through the security-system
        // surface.
        cSAC.areas = [this._areaDevice];
        cSAC.hasSetArmingMode = false;
        cSAC.hasSetCustomArmingMode = false;

        this.isInitialized = true;

    }

    /// <summary>
    /// Matches names made only of digits, optionally preceded by Zone and whitespace, ignoring
    /// case; resolveName treats such names as placeholders.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _placeholderNamePattern =
        new(@"^(Zone\s)?\s*\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Back-reference to the owning device (set in the constructor).
    /// </summary>
    public SOLNOTECQolsys Owner { get => this._owner; }

    /// <summary>
    /// The zero-based partition id.
    /// </summary>
    public int PartitionId { get => this._partitionId; }

    /// <summary>
    /// The SecureArm flag last reported for this partition.
    /// </summary>
    public bool isSecureArm { get => this._isSecureArm; }

    /// <summary>
    /// The raw status string last reported for this partition.
    /// </summary>
    public string Status { get => this._Status; }

    public override string ToString() {

        ref var cSecuritySystem = ref this.Capabilities.securitySystem;
        // Fixed-width columns so partitions and zones line up when listed together on the console.
        return $"{"Partition",-12} {this.ID} {this.Name,-20} " +
            $"{this.Status,-14} {cSecuritySystem.armingMode,-8} {"Exit=",-6}{cSecuritySystem.isExitDelayActive,-6} {"Entry=",-6}{cSecuritySystem.isEntryDelayActive,-6} " +
            $"{"Alarm=",-8}{cSecuritySystem.isAlarmActive,-6} {"Burg=",-6}{cSecuritySystem.isBurglarAlarmActive,-6} {"Fire=",-6}{cSecuritySystem.isFireAlarmActive,-6} {"Med=",-5}{cSecuritySystem.isMedicalAlarmActive,-6} " +
            $"{"Zones=",-7}{this._zoneDevices.Count,-10} {"Available=",-11}{this.isAvailable}";

    }

    /// <summary>
    /// Keeps a real panel-supplied name, otherwise builds a one-based label: with id 0, a null,
    /// blank, "7" or "zone 7" name all give Partition 1, while " Upstairs " gives Upstairs.
    /// </summary>
    private static string resolveName(int id, string name) {

        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.Length > 0 && !QolsysPartition._placeholderNamePattern.IsMatch(trimmed)
            ? trimmed
            : $"Partition {id + 1}";

    }

    /// <summary>
    /// Snapshot of every flag a client can see; processStatus and processTrigger compare it before
    /// and after to decide whether anything changed, so a new visible flag must be added here or
    /// its changes go unreported.
    /// </summary>
    private string getTrace() {

        ref var cSecuritySystem = ref this.Capabilities.securitySystem;
        return $"{cSecuritySystem.armingMode} Exit={cSecuritySystem.isExitDelayActive} Entry={cSecuritySystem.isEntryDelayActive} Alarm={cSecuritySystem.isAlarmActive} Burg={cSecuritySystem.isBurglarAlarmActive} Fire={cSecuritySystem.isFireAlarmActive} Med={cSecuritySystem.isMedicalAlarmActive} Available={this.isAvailable}";

    }

    /// <summary>
    /// Marks this device usable or unusable. Returns true if availability changed.
    /// </summary>
    public bool setAvailable(bool available) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} setAvailable({available});");
        // Returns false without touching the flag when the value is unchanged, so callers react
        // only to real transitions.
        if (this.isAvailable == available) return false;

        this.isAvailable = available;
        return true;

    }

    internal void onSimplTrigger(bool secureArm) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} onSimplTrigger({secureArm});");
        this._isSecureArm = secureArm;

    }

    internal void processDetail(JObject payload) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} processDetail();");

        this._isSecureArm = QolsysMessage.flag(payload, "SecureArm");
        var Status = QolsysMessage.text(payload, "Status");

        // Any status other than INTRUDER drops all alarm flags first, including fire or medical
        // alarms raised by processTrigger; an INTRUDER detail, matched after trimming and
        // upper-casing, keeps them so processStatus can decide on the burglary flag.
        if ((Status ?? string.Empty).Trim().ToUpperInvariant() != "INTRUDER") this.clearAlarm();

        // The change result is dropped here, so processDetail does not report whether anything
        // changed.
        this.processStatus(Status);

    }

    internal bool processStatus(string Status, int? Delay = null) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} processStatus({Status},{Delay});");

        ref var cSecuritySystem = ref this.Capabilities.securitySystem;

        var trace = this.getTrace();

        // For example " arming-away " becomes ARMING_AWAY; a null status becomes empty, falls to
        // the default case and still leaves the empty string stored.
        this._Status = (Status ?? string.Empty).Trim().ToUpperInvariant().Replace('-', '_');

        // Delay is only logged; it does not affect any case.
        switch (this._Status) {

            case "DISARM":
                cSecuritySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Disarmed;
                cSecuritySystem.isExitDelayActive = false;
                cSecuritySystem.isEntryDelayActive = false;
                this.clearAlarm();
                break;

            // Armed and arming states share the same mode; only the exit-delay flag tells a
            // countdown from a completed arm.
            case "ARM_AWAY":
                cSecuritySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Away;
                cSecuritySystem.isExitDelayActive = false;
                cSecuritySystem.isEntryDelayActive = false;
                break;

            case "ARM_STAY":
                cSecuritySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Stay;
                cSecuritySystem.isExitDelayActive = false;
                cSecuritySystem.isEntryDelayActive = false;
                break;

            case "ARMING_AWAY":
                cSecuritySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Away;
                cSecuritySystem.isExitDelayActive = true;
                cSecuritySystem.isEntryDelayActive = false;
                break;

            case "ARMING_STAY":
                cSecuritySystem.armingMode = SOLNOTECSecuritySystemArmingMode.Stay;
                cSecuritySystem.isExitDelayActive = true;
                cSecuritySystem.isEntryDelayActive = false;
                break;

            // Leaves armingMode as it was and only shows the exit delay as active.
            case "ARM_FAILEDTOCLOSE":
                cSecuritySystem.isExitDelayActive = true;
                cSecuritySystem.isEntryDelayActive = false;
                break;

            // Entry delay likewise keeps the current arming mode.
            case "ENTRY_DELAY":
                cSecuritySystem.isExitDelayActive = false;
                cSecuritySystem.isEntryDelayActive = true;
                break;

            // Reported as a burglary alarm without changing the armed state, unless a fire or medical alarm is already active.
            case "INTRUDER":
                cSecuritySystem.isEntryDelayActive = false;
                cSecuritySystem.isAlarmActive = true;
                if(!cSecuritySystem.isFireAlarmActive && !cSecuritySystem.isMedicalAlarmActive) cSecuritySystem.isBurglarAlarmActive = true;
                break;

            // Unrecognized statuses change no flags, so the method returns false for them.
            default:
                this.onConsole?.Invoke($"QolsysPartition {this.ID} Status Unknown ({Status})");
                break;

        }

        // True only when the visible snapshot differs; for example DISARM while already disarmed
        // with no alarm returns false.
        return this.getTrace() != trace;

    }

    internal bool processTrigger(string Type) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} processTrigger({Type});");

        var trace = this.getTrace();
        ref var cSecuritySystem = ref this.Capabilities.securitySystem;
        var alarmType = (Type ?? string.Empty).Trim().ToUpperInvariant();

        // CANCEL clears every alarm type; any other value raises an alarm. FIRE and AUXILIARY
        // choose fire or medical, while POLICE or any unrecognized type counts as burglary.
        // Raising one type never clears another, so fire followed by police leaves both flags set.
        if (alarmType == "CANCEL") this.clearAlarm();
        else {
            // An alarm ends any entry delay in progress.
            cSecuritySystem.isEntryDelayActive = false;
            cSecuritySystem.isAlarmActive = true;
            if (alarmType == QolsysPartition.cFire) cSecuritySystem.isFireAlarmActive = true;
            else if (alarmType == QolsysPartition.cAuxiliary) cSecuritySystem.isMedicalAlarmActive = true;
            else cSecuritySystem.isBurglarAlarmActive = true;
        }

        return this.getTrace() != trace;

    }

    /// <summary>
    /// Resets the overall and per-type alarm flags together; arming mode and delay flags are left
    /// alone.
    /// </summary>
    private void clearAlarm() {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} clearAlarm();");

        ref var cSecuritySystem = ref this.Capabilities.securitySystem;
        cSecuritySystem.isAlarmActive = false;
        cSecuritySystem.isBurglarAlarmActive = false;
        cSecuritySystem.isFireAlarmActive = false;
        cSecuritySystem.isMedicalAlarmActive = false;

    }

    internal void processZones(List<QolsysZone> Zones) {

        // Zones is dereferenced immediately, so a null list throws here.
        this.onConsole?.Invoke($"QolsysPartition {this.ID} processZones({Zones.Count});");

        lock (this._zoneDevices) {

            foreach (var cQolsysZone in Zones) {

                // A zone id seen for the first time gets a new device with bypass support switched
                // off; existing devices are reused so their ids stay stable.
                if (!this._zoneDevices.TryGetValue(cQolsysZone.ZoneId, out var cZoneDevice)) {
                    cZoneDevice = new SOLNOTECSecurityZoneDevice {
                        ID = $"{this.ID}.Zone.{cQolsysZone.ZoneId}"
                    };
                    ref var cSecuritySystemZone = ref cZoneDevice.Capabilities.securitySystemZone;
                    cSecuritySystemZone.hasBypass = false;
                    cSecuritySystemZone.hasUnbypass = false;
                    cSecuritySystemZone.hasIsBypassed = false;
                    this._zoneDevices[cQolsysZone.ZoneId] = cZoneDevice;
                }

                QolsysPartition.applyZoneState(cZoneDevice, cQolsysZone);

            }

            // Devices whose zone ids are absent from this list are dropped, so the list must hold
            // the partition's full zone set, not just the changed zones. The ToList copy avoids
            // changing the dictionary while enumerating its keys.
            foreach (var id in this._zoneDevices.Keys.Where(id => !Zones.Exists(z => z.ZoneId == id)).ToList()) this._zoneDevices.Remove(id);

            // Republishes the area's zone list sorted by zone id, so keys 10, 2 and 5 give zones
            // 2, 5 and 10.
            this._areaDevice.Capabilities.securitySystemArea.zones = [.. this._zoneDevices.OrderBy(kv => kv.Key).Select(kv => kv.Value)];

        }

    }

    internal bool processZone(QolsysZone zone) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} processZone({zone.ZoneId});");

        lock (this._zoneDevices) {
            // Only updates zones already created by processZones; an unknown id returns false and
            // creates nothing.
            if (!this._zoneDevices.TryGetValue(zone.ZoneId, out var cZone)) return false;

            QolsysPartition.applyZoneState(cZone, zone);
            return true;
        }

    }

    /// <summary>
    /// Copies name, availability, zone type and the open, tamper and missing flags from the zone
    /// model onto the controller-facing zone device; open becomes isFaulted.
    /// </summary>
    private static void applyZoneState(SOLNOTECSecurityZoneDevice zoneDevice, QolsysZone state) {

        ref var cSecuritySystemZone = ref zoneDevice.Capabilities.securitySystemZone;
        zoneDevice.Name = state.Name;
        zoneDevice.isAvailable = state.isAvailable;
        cSecuritySystemZone.type = state.Kind.ZoneType;
        cSecuritySystemZone.isFaulted = state.isOpen;
        cSecuritySystemZone.isTampered = state.isTampered;
        cSecuritySystemZone.isMissing = state.isMissing;

    }

    // Disarm needs a code; the arm operations map onto away or stay, with zero delay for the instant away variants and bypass for the forced away ones.
    private void OnSimplArmingOperation(SOLNOTECSecuritySystemArmingOperation operation, string code) {

        // The code itself is never logged; a non-empty code shows as four asterisks.
        this.onConsole?.Invoke($"QolsysPartition {this.ID} OnSimplArmingOperation({operation},{(string.IsNullOrEmpty(code) ? string.Empty : "****")});");

        // Requests are ignored while the partition is unavailable.
        if (!this.isAvailable) return;

        switch (operation) {

            case SOLNOTECSecuritySystemArmingOperation.Disarm:
                // A null or empty code stops the disarm and reports through the owner's error
                // callback; nothing is sent.
                if (string.IsNullOrEmpty(code)) {
                    this.Owner.onError?.Invoke(this.Name + " Disarm requires the staff code.");
                    return;
                }
                this.Owner.sendSecurityPayload(this, "DISARM", code);
                return;

            // All stay variants collapse to the same plain stay request, with no delay override
            // and no bypass.
            case SOLNOTECSecuritySystemArmingOperation.Stay:
            case SOLNOTECSecuritySystemArmingOperation.StayInstant:
            case SOLNOTECSecuritySystemArmingOperation.ForceStay:
            case SOLNOTECSecuritySystemArmingOperation.ForceStayInstant:
                this.Owner.sendSecurityPayload(this, "ARM_STAY", code, forceBypass: false);
                return;

            case SOLNOTECSecuritySystemArmingOperation.AwayInstant:
                this.Owner.sendSecurityPayload(this, "ARM_AWAY", code, delay: 0, forceBypass: false);
                return;

            case SOLNOTECSecuritySystemArmingOperation.ForceAway:
            case SOLNOTECSecuritySystemArmingOperation.ForceAwayBypass:
                this.Owner.sendSecurityPayload(this, "ARM_AWAY", code, forceBypass: true);
                return;

            case SOLNOTECSecuritySystemArmingOperation.ForceAwayInstant:
                this.Owner.sendSecurityPayload(this, "ARM_AWAY", code, delay: 0, forceBypass: true);
                return;

            // Away, and any operation not listed above, falls through to a normal away arm with no
            // bypass and no delay override.
            default:
                this.Owner.sendSecurityPayload(this, "ARM_AWAY", code, forceBypass: false);
                return;

        }

    }

    private void onSimplTrigger(string button) {

        this.onConsole?.Invoke($"QolsysPartition {this.ID} onSimplTrigger({button});");

        if (!this.isAvailable) return;

        // Only the three emulated function keys are forwarded to the panel.
        if (button == QolsysPartition.cPolice || button == QolsysPartition.cFire || button == QolsysPartition.cAuxiliary) this.Owner.sendTrigger(this, button);

    }

}
