using System;
using System.Threading.Tasks;

namespace Valvavan.SDK.Communication.Utils
{
    public static class DotNETUtils
    {
        /// <summary>
        /// Waits for a hub call; one that does not answer in time ends in HesRequestTimeout.
        /// </summary>
        public static async Task<T> HubTimeoutAfter<T>(Task<T> task, int millisecondsTimeout)
        {
            try
            {
                return await task.TimeoutAfter(millisecondsTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new HesException(ValvavanErrorCode.HesRequestTimeout, null);
            }
        }
    }
}
