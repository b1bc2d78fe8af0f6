/*
 * Exposes an SMS sender to COM under the ProgId "Prompt.SMS". Its Send method takes a provider,
 * credentials, cell number, text and mask, and returns true.
 */
namespace Prompt
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(ISMS))]
    [System.Runtime.InteropServices.ProgId("Prompt.SMS")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class SMS : ISMS
    {
        public bool Send(SMSProvider smsProvider, string UserId, string Password, string CellNumber, string SMSText, string Mask)
        {
            return true;
        }
    }
}
