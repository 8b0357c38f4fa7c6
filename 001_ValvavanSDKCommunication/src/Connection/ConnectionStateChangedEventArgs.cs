/*
 * Event arguments carrying the ConnectionState a connection has just moved to, fixed when the
 * arguments are created.
 */
using System;

namespace Valvavan.SDK.Communication.Connection
{
    /// <summary>
    /// Информация об изменении состояния подключения
    /// </summary> 
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; }
    }
}
