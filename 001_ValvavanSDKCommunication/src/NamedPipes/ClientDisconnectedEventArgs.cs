using System;

namespace Valvavan.SDK.Communication.NamedPipes
{
    public class ClientDisconnectedEventArgs : EventArgs
    {
    }
}
