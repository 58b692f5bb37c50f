/*
 * One area of a security system; its zones are listed in Capabilities.securitySystemArea.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSecurityAreaDevice : SOLNOTECBaseDevice
    {
    }
}
