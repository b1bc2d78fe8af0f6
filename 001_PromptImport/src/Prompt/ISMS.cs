using System.Runtime.InteropServices;

namespace Prompt
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISMS
    {
        bool Send(SMSProvider smsProvider, string UserId, string Password, string CellNumber, string SMSText, string Mask);
    }

    /// <summary>
    /// The gateway that SMS.Send is asked to use; no provider is named anywhere yet.
    /// </summary>
    public enum SMSProvider
    {
    }
}
