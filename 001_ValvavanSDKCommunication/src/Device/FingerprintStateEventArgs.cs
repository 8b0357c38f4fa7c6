/*
 * Event arguments carrying a FingerprintState that cannot be replaced after construction.
 */
using System;

namespace Valvavan.SDK.Communication.Device
{
    public class FingerprintStateEventArgs : EventArgs
    {
        public FingerprintState State { get; }

        public FingerprintStateEventArgs(FingerprintState state)
        {
            State = state;
        }
    }
}
