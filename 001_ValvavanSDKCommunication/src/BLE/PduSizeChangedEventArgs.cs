using System;

namespace Valvavan.SDK.Communication.BLE
{
    public class PduSizeChangedEventArgs : EventArgs
    {
        public ushort PduSize { get; }

        public PduSizeChangedEventArgs(ushort pduSize)
        {
            PduSize = pduSize;
        }
    }
}
