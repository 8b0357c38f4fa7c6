/*
 * Event arguments carrying the FwWipeStatus of a finished wipe, fixed at construction.
 */
using System;

namespace Valvavan.SDK.Communication.Device
{
    public class WipeFinishedEventtArgs : EventArgs
    {
        public FwWipeStatus Status { get; }

        public WipeFinishedEventtArgs(FwWipeStatus status)
        {
            Status = status;
        }
    }
}
