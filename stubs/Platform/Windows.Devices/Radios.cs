// Stand-in for Windows.Devices.Radios (WinRT): Radio and RadioState with the members WinBle (002) calls.
// A radio belongs to a SimulatedBluetoothAdapter, which switches it.
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioState
    {
        Unknown = 0,
        On = 1,
        Off = 2,
        Disabled = 3
    }

    public sealed class Radio
    {
        internal Radio(RadioState state)
        {
            State = state;
        }

        public RadioState State { get; private set; }

        public event TypedEventHandler<Radio, object> StateChanged;

        internal void SetState(RadioState state)
        {
            if (State != state)
            {
                State = state;
                StateChanged?.Invoke(this, null);
            }
        }
    }
}
