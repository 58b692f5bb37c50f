/*
 * A list of buttons that the owner's user interface draws: number buttons for item, with the given
 * cover. The owner keeps what it draws, so the plain list holds nothing of its own.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int index, string item, int number)
        {
        }
    }
}
