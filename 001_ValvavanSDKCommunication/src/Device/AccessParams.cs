/*
 * Holds requirement flags for master key, button and PIN, plus PIN and expiration settings, and
 * packs each flag group into one request byte through the three Req properties. PinMaxTries
 * defaults to 5 and ButtonExpirationPeriod to 60; the other numbers start at zero.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class AccessParams
    {
        public bool MasterKey_Bond { get; set; }
        public bool MasterKey_Connect { get; set; }
        public bool MasterKey_Channel { get; set; }
        
        /// <summary>
        /// Bond maps to 0x01 and Connect to 0x04, so Bond and Connect set with Channel clear gives
        /// 0x05. ButtonReq and PinReq use the same layout.
        /// </summary>
        public byte MasterKeyReq 
        { 
            get 
            {
                return (byte)((MasterKey_Bond ? 0x01 : 0x00) | 
                               (MasterKey_Channel ? 0x02 : 0x00) | 
                               (MasterKey_Connect ? 0x04 : 0x00) | 
                               (MasterKey_Channel ? 0x08 : 0x00));
            } 
        }

        public bool Button_Bond { get; set; }
        public bool Button_Connect { get; set; }
        public bool Button_Channel { get; set; }

        public byte ButtonReq
        {
            get
            {
                return (byte)((Button_Bond ? 0x01 : 0x00) |
                               (Button_Channel ? 0x02 : 0x00) |
                               (Button_Connect ? 0x04 : 0x00) |
                               (Button_Channel ? 0x08 : 0x00));
            }
        }

        public bool Pin_Bond { get; set; }
        public bool Pin_Connect { get; set; }
        public bool Pin_Channel { get; set; }

        public byte PinReq
        {
            get
            {
                return (byte)((Pin_Bond ? 0x01 : 0x00) |
                               (Pin_Channel ? 0x02 : 0x00) |
                               (Pin_Connect ? 0x04 : 0x00) |
                               (Pin_Channel ? 0x08 : 0x00));
            }
        }

        /// <summary>
        /// Plain settable values with no range checks in this class.
        /// </summary>
        public int PinMinLength { get; set; }
        public int PinMaxTries { get; set; } = 5;

        public int MasterKeyExpirationPeriod { get; set; }
        public int PinExpirationPeriod { get; set; }
        public int ButtonExpirationPeriod { get; set; } = 60;      
        
    }
}
