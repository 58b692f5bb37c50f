/*
 * The arming and keypad surface of a security system; its state lives in
 * Capabilities.securitySystem and Capabilities.securitySystemAreaContainer.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSecuritySystemDevice : SOLNOTECBaseDevice
    {
    }
}
