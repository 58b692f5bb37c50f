/*
 * A device shown as a list of buttons; coverType names how the list is drawn.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
