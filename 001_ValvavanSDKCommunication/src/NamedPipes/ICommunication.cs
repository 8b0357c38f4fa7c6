/*
 * Named-pipe endpoints that share Run and Stop. A client sends string messages and gets a
 * TaskResult back. A server has an id, writes raw bytes either synchronously or async, and reports
 * clients connecting and disconnecting. Each side declares its own MessageReceivedEvent.
 */
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.NamedPipes
{
    public interface ICommunication
    {
        void Run();
        void Stop();
    }

    public interface ICommunicationClient : ICommunication
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        Task<TaskResult> SendMessage(string message);
    }

    public interface ICommunicationServer : ICommunication
    {
        string ServerId { get; }
        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;

        Task WriteAsync(byte[] buf);
        void Write(byte[] buf);
    }
}
