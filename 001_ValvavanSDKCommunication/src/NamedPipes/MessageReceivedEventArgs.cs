using System;

namespace Valvavan.SDK.Communication.NamedPipes
{
    public class MessageReceivedEventArgs : EventArgs
    {
    }
}
