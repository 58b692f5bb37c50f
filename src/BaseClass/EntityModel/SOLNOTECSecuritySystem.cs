/*
 * The security-system vocabulary: arming operations a keypad can ask for, the arming modes a
 * system can be in, the icons of its emulated function buttons and the kinds of its zones.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECSecuritySystemArmingOperation
    {
        Disarm,
        Away,
        AwayInstant,
        ForceAway,
        ForceAwayBypass,
        ForceAwayInstant,
        Stay,
        StayInstant,
        ForceStay,
        ForceStayInstant
    }

    public enum SOLNOTECSecuritySystemArmingMode
    {
        Disarmed,
        Away,
        Stay
    }

    public enum SOLNOTECSecuritySystemFunctionButtonIcon
    {
        Police,
        Fire,
        Ambulance
    }

    public enum SOLNOTECSecuritySystemZoneType
    {
        Contact,
        Motion,
        GlassBreak,
        Smoke,
        CarbonMonoxide,
        Water
    }

    public class SOLNOTECSecuritySystemFunctionButton
    {
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// How long, in milliseconds, the button is held before it acts.
        /// </summary>
        public int HoldTime { get; set; }
        public SOLNOTECSecuritySystemFunctionButtonIcon Icon { get; set; }
    }
}
