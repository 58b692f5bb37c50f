/*
 * Holds one panel zone's open, tamper and missing flags, updated from detail and status messages,
 * and exposes them as a read-only sensor. processDetail fills in name, group and partition, then
 * hands the status to processStatus. processStatus updates the flags, derives the sensor's on
 * value and move state from them, and reports whether any flag changed.
 */
using System;

using SOLNOTEC.BaseClass;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Device.Qolsys;

/// <summary>
/// Model for one Qolsys zone. The zone's kind is fixed for the device's
/// lifetime; what moves is open, tampered and missing.
/// </summary>
public class QolsysZone : SOLNOTECSensorDevice {

    private SOLNOTECQolsys _owner;
    private int _zoneId;
    /// <summary>
    /// Null until processDetail runs, and stays null when neither PartNo nor the fallback partition
    /// id is present.
    /// </summary>
    private int? _partitionId;
    private QolsysZoneKind _kind;

    private string _Status = string.Empty;
    private string _Group = string.Empty;
    private bool _isOpen;
    private bool _isTampered;
    private bool _isMissing;

    public QolsysZone(SOLNOTECQolsys owner, int id, QolsysZoneKind kind) {

        this._owner = owner;
        this._zoneId = id;
        this._kind = kind;

        // Default id and name, such as Qolsys.Zone.5 and Zone 5; processDetail replaces the name
        // when the panel sends a non-empty one.
        this.ID = $"Qolsys.Zone.{id}";
        this.Name = $"Zone {id}";
        this.Address = owner.Address;
        this.Manufacturer = SOLNOTECQolsys.cManufacturer;
        this.Model = kind.Label;

        // Read-only, without transitions or polling: state changes only through processDetail and
        // processStatus.
        this.isReadOnly = true;
        this.hasTransition = false;
        this.hasPolling = false;

        this.isInitialized = true;

    }

    /// <summary>
    /// Back-reference to the owning device (set in the constructor).
    /// </summary>
    public SOLNOTECQolsys Owner { get => this._owner; }

    /// <summary>
    /// The panel's zone id.
    /// </summary>
    public int ZoneId { get => this._zoneId; }

    /// <summary>
    /// The partition this zone belongs to, or null when the panel
    /// reported none.
    /// </summary>
    public int? PartitionId { get => this._partitionId; }

    /// <summary>
    /// The taxonomy entry for the zone's Qolsys sensor type.
    /// </summary>
    public QolsysZoneKind Kind { get => this._kind; }

    /// <summary>
    /// The raw status string last reported for the zone.
    /// </summary>
    public string Status { get => this._Status; }

    /// <summary>
    /// The group name last reported for the zone; empty when none was
    /// reported.
    /// </summary>
    public string Group { get => this._Group; }

    /// <summary>
    /// Faulted zone, the security system zone's isFaulted.
    /// </summary>
    public bool isOpen { get => this._isOpen; }

    /// <summary>
    /// Tamper reported for the zone.
    /// </summary>
    public bool isTampered { get => this._isTampered; }

    /// <summary>
    /// Zone reported missing.
    /// </summary>
    public bool isMissing { get => this._isMissing; }

    /// <summary>
    /// Per-kind on state text from the taxonomy.
    /// </summary>
    public string TextOn { get => this.Kind.TextOn; }

    /// <summary>
    /// Per-kind off state text from the taxonomy.
    /// </summary>
    public string TextOff { get => this.Kind.TextOff; }

    public override string ToString() {

        return $"{"Zone",-12} {this.ID} {this.Name,-20} " +
            $"{this.Kind.Label,-12} {this.PartitionId,-5} {this.Status,-14} " +
            $"{"Open=",-6}{this.isOpen,-6} {"Sense=",-7}{this.isOn,-6} {"Tampered=",-10}{this.isTampered,-6} {"Missing=",-9}{this.isMissing,-6} " +
            $"{"Available=",-11}{this.isAvailable}";

    }

    /// <summary>
    /// Marks this device usable or unusable. Returns true if availability changed.
    /// </summary>
    public bool setAvailable(bool available) {

        this.onConsole?.Invoke($"QolsysZone {this.ID} setAvailable({available});");
        if (this.isAvailable == available) return false;

        this.isAvailable = available;
        return true;

    }

    internal void processDetail(JObject payload, int? partitionId) {

        this.onConsole?.Invoke($"QolsysZone {this.ID} processDetail();");

        var name = QolsysMessage.text(payload, "DeviceName").Trim();
        // A blank device name keeps whatever name the zone already has.
        if (name.Length > 0) this.Name = name;

        this._Group = QolsysMessage.text(payload, "SimpleGroupName");

        var partitionNo = QolsysMessage.number(payload, "PartNo");
        // The payload's PartNo wins; the caller's partitionId is used only when PartNo is absent.
        this._partitionId = partitionNo ?? partitionId;

        // Its change result is dropped, so processDetail does not report whether anything changed.
        this.processStatus(QolsysMessage.text(payload, "Status"));

    }

    /// <summary>
    /// Applies a raw status string and returns true if presentation
    /// state changed.
    /// </summary>
    internal bool processStatus(string Status) {

        this.onConsole?.Invoke($"QolsysZone {this.ID} processStatus({Status});");

        // Only the three flags are compared, so isOn and state are left out of the change check;
        // both follow from isOpen anyway.
        var trace = $"{this.isOpen}/{this.isTampered}/{this.isMissing}";

        var normalizedStatus = (Status ?? string.Empty).Trim().ToLowerInvariant();
        // The raw text is stored as given, untrimmed, while matching uses the trimmed lower-cased
        // copy; for example " Open " is stored as is and matches open.
        this._Status = Status ?? string.Empty;

        switch (normalizedStatus) {

            // Open and alarm set the open flag and clear missing, but keep any tamper.
            case "open":
            case "alarm":
                this._isOpen = true;
                this._isMissing = false;
                break;

            // Closed or restored clears all three flags.
            case "closed":
            case "restored":
                this._isOpen = false;
                this._isMissing = false;
                this._isTampered = false;
                break;

            // Tamper and missing set only their own flag, leaving open as it was.
            case "tamper":
                this._isTampered = true;
                break;

            case "missing":
                this._isMissing = true;
                break;

            // Unknown statuses still update _Status and recompute isOn and state, but change no
            // flags.
            default:
                this.onConsole?.Invoke($"QolsysZone {this.ID} Status Unknown ({Status})");
                break;
        }

        // contacts are inverted; every other kind follows isOpen.
        this.isOn = this.Kind.Senses == QolsysSenses.contact ? !this.isOpen : this.isOpen;
        // For a contact kind, status open gives isOpen true, isOn false and state Opened; any
        // other kind gives isOn true.
        this.state = this.isOpen ? SOLNOTECMoveState.Opened : SOLNOTECMoveState.Closed;

        return $"{this.isOpen}/{this.isTampered}/{this.isMissing}" != trace;

    }

}
