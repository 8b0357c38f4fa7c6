using System.Runtime.InteropServices;
using System.Text;

namespace Valvavan.VscManagement
{
    public class UnmanagedScmWrapper
    {
        #region P/Invoke

        /// <summary>
        /// Creates new virtual smartcard.
        /// </summary>
        /// <param name="vscName">Buffer with VSC name, 48 chars max</param>
        /// <param name="adminKey">Admin key (NULL = default)</param>
        /// <param name="adminKeySize">Admin key size (0 = default)</param>
        /// <param name="puk">Buffer with user puk, [32 mod 8 == 0]. 8-byte required</param>
        /// <param name="pukSize">Size of pbPuk data in bytes (0 = do not create PUK)</param>
        /// <param name="pin">Buffer with user pin, [32 mod 8 == 0]. Required</param>
        /// <param name="pinSize">Size of pbPin data in bytes</param>
        /// <param name="instanceId">Buffer to get the instance Id</param>
        /// <param name="reboot">[out] true = reboot required</param>
        /// <returns>Negative value on failure</returns>
        [DllImport("vscm.unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateSmartcard([MarshalAs(UnmanagedType.LPWStr)] string vscName,
                          byte[] adminKey, int adminKeySize,
                          byte[] puk, int pukSize,
                          byte[] pin, int pinSize,
                          [MarshalAs(UnmanagedType.LPWStr)] StringBuilder instanceId,
                          ref bool reboot);


        /// <summary>
        /// Deletes an existing virtual smartcard.
        /// </summary>
        /// <param name="vscInstanceId">Instance Id of VSC</param>
        /// <param name="reboot">[out] true = reboot required</param>
        /// <returns>Negative value on failure</returns>
        [DllImport("vscm.unmanaged.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteSmartcard([MarshalAs(UnmanagedType.LPWStr)] string vscInstanceId, ref bool reboot);

        #endregion
    }
}
