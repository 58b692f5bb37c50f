/*
 * A button list in which exactly one mode is current at a time: setting a mode replaces the one
 * before it.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string _current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int index, string item, int number)
            : base(owner, coverType, index, item, number) { }

        public string Current
        {
            get { lock (this) { return _current; } }
        }

        public void setMode(string mode)
        {
            lock (this)
                _current = mode ?? string.Empty;
        }
    }
}
