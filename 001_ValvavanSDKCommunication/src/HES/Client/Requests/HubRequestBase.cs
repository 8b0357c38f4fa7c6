/*
 * Abstract hub request base whose only member is a settable RequestId string.
 */
using System;

namespace Valvavan.SDK.Communication.HES.Client.Requests
{
    [Obsolete("Use generic messages from valvavan.SharedMessages.dll instead")]
    public abstract class HubRequestBase: IHubRequest
    {
        public string RequestId { get; set; }
    }
}
