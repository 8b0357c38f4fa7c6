/*
 * Pairs a success flag with a FingerprintState; the state is fixed, while IsSuccessful stays
 * settable after construction.
 */
namespace Valvavan.SDK.Communication.Device
{
    public class FingerprintResult
    {
        public FingerprintState State { get; }
        public bool IsSuccessful { get; set; }

        public FingerprintResult(bool isSuccessful, FingerprintState state)
        {
            State = state;
            IsSuccessful = isSuccessful;
        }
    }
}
