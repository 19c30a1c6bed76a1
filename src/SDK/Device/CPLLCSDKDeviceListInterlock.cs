/*
 * Specializes the button-list device so its list is an interlock list, then exposes that list's
 * current value and mode through casts of _list.
 */
using static SOLNOTEC.SDK.Device.StringTable;

using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }
        /// <summary>
        /// Logs, then builds the interlock list with the configured cover type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(Lookup(249781919), Device().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(Ui(), Config().coverType, 100, item, number);
        }
        /// <summary>
        /// Empty when _list is null or not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Still logs even when the cast fails and no mode is set.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(Lookup(249781960) + Device().Name + Lookup(249821782) + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
