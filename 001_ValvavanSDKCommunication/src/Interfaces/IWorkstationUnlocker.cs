/*
 * Sends logon requests, either with login and passwords or with certificate details such as PIN,
 * card, reader and CSP names, and each request answers with a bool. It also reports connection,
 * provider activation and command-link presses.
 */
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Interfaces
{
    public interface IWorkstationUnlocker
    {
        bool IsConnected { get; }

        event EventHandler<EventArgs> Connected;
        event EventHandler<EventArgs> ProviderActivated;
        event EventHandler<EventArgs> CommandLinkPressed;

        Task<bool> SendLogonRequest(string login, string password, string previousPassword);
        Task<bool> SendCertLogonRequest(string username, string domain, string pin, string cardName, string readerName, string cspName);
    }
}
