/*
 * Makes the inherited button list an interlock list, logging its creation and each mode change to
 * the console; Current and setMode act only while the list is one.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(ap.ps(-1027773511), device().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(owner(), device().coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string, never null, when the list is missing or not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            onConsole?.Invoke(ap.ps(-1027773874) + device().Name + ap.ps(-1027738529) + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
