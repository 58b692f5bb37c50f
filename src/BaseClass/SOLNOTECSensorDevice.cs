/*
 * A device that senses one thing: whether it is on, whether it can be driven, and the open or
 * closed state it shows.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        Closed,
        Opened
    }

    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public bool isReadOnly { get; set; }
        public bool hasTransition { get; set; }
        public bool isOn { get; set; }
        public SOLNOTECMoveState state { get; set; }
    }
}
