/*
 * The sensor taxonomy: one entry for each kind of Qolsys sensor this driver can present, with its
 * label, the texts for its on and off states, what it senses and the zone type it maps to. of()
 * finds a sensor's kind by its device type name, else by its zone type number.
 */
using System;
using System.Linq;

using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.Device.Qolsys;

/// <summary>
/// What a sensor kind senses. A contact is on while it is closed; every other kind is on while it
/// is open.
/// </summary>
public enum QolsysSenses {
    contact,
    motion,
    glassBreak,
    smoke,
    carbonMonoxide,
    water
}

/// <summary>
/// One kind of Qolsys sensor.
/// </summary>
public class QolsysZoneKind {

    private static readonly QolsysZoneKind[] _kinds = [
        new("Door_Window", 1, "Door/Window", "Closed", "Open", QolsysSenses.contact, SOLNOTECSecuritySystemZoneType.Contact),
        new("Motion", 2, "Motion", "Motion", "Idle", QolsysSenses.motion, SOLNOTECSecuritySystemZoneType.Motion),
        new("GlassBreak", 3, "Glass Break", "Broken", "Idle", QolsysSenses.glassBreak, SOLNOTECSecuritySystemZoneType.GlassBreak),
        new("SmokeDetector", 4, "Smoke", "Smoke", "Clear", QolsysSenses.smoke, SOLNOTECSecuritySystemZoneType.Smoke),
        new("CODetector", 5, "CO", "CO", "Clear", QolsysSenses.carbonMonoxide, SOLNOTECSecuritySystemZoneType.CarbonMonoxide),
        new("Water", 6, "Water", "Wet", "Dry", QolsysSenses.water, SOLNOTECSecuritySystemZoneType.Water)
    ];

    private readonly string _deviceType;
    private readonly int _number;

    private QolsysZoneKind(string deviceType, int number, string label, string textOn, string textOff, QolsysSenses senses, SOLNOTECSecuritySystemZoneType zoneType) {

        this._deviceType = deviceType;
        this._number = number;
        this.Label = label;
        this.TextOn = textOn;
        this.TextOff = textOff;
        this.Senses = senses;
        this.ZoneType = zoneType;

    }

    /// <summary>
    /// Shown as the zone's model.
    /// </summary>
    public string Label { get; }

    public string TextOn { get; }

    public string TextOff { get; }

    public QolsysSenses Senses { get; }

    public SOLNOTECSecuritySystemZoneType ZoneType { get; }

    /// <summary>
    /// The kind whose device type name matches zoneDevicetype, ignoring case; else the kind with
    /// the number zoneType; else null, for a sensor this driver cannot present.
    /// </summary>
    public static QolsysZoneKind of(int? zoneType, string zoneDevicetype) {

        var deviceType = (zoneDevicetype ?? string.Empty).Trim();
        return QolsysZoneKind._kinds.FirstOrDefault(k => string.Equals(k._deviceType, deviceType, StringComparison.OrdinalIgnoreCase))
            ?? QolsysZoneKind._kinds.FirstOrDefault(k => k._number == zoneType);

    }

}
