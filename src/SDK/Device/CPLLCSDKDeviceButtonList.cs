/*
 * Binds a list-buttons device to the button list that its owner shows. The constructor makes the
 * list through newList, which kinds of list override, and keeps it in _list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            // Taken before the list is made, so that newList can log its creation.
            onConsole = device.onConsole;
            _list = newList(item, number);
        }

        public Action<string> onConsole { get; set; }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner(), device().coverType, 0, item, number);
        }

        /// <summary>
        /// The device, for its name and the cover its list is drawn with.
        /// </summary>
        protected SOLNOTECListButtonsDevice device()
        {
            return _device;
        }

        /// <summary>
        /// The owner that shows the list.
        /// </summary>
        protected ICPLLCOwner owner()
        {
            return _owner;
        }
    }
}
