/*
 * One zone of a security area; its state lives in Capabilities.securitySystemZone.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSecurityZoneDevice : SOLNOTECBaseDevice
    {
    }
}
