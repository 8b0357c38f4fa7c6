/*
 * Tags a hub request with a settable string id; any use of it compiles with an obsolete warning.
 */
using System;

namespace Valvavan.SDK.Communication.HES.Client.Requests
{
    [Obsolete("Use generic messages from valvavan.SharedMessages.dll instead")]
    public interface IHubRequest
    {
        string RequestId { get; set; }
    }
}
