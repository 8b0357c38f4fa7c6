using System.Threading;

namespace Valvavan.SDK.Communication.Utils
{
    public struct AtomicBool
    {
        const int valueFalse = 0;
        const int valueTrue = 1;

        private volatile int value;

        public AtomicBool(bool value)
        {
            this.value = value ? valueTrue : valueFalse;
        }

        /// <summary>
        /// Transitions the value to true and returns true if the value was previously false.
        /// An effect of this method is you can now be sure that the value is true, but you
        /// do not know if you were the thread to make the transition.
        /// </summary>
        public bool TryTransitionFalseToTrue()
        {
            return Interlocked.CompareExchange(ref this.value, valueTrue, valueFalse) == valueFalse;
        }

        /// <summary>
        /// Transitions the value to false and returns true if the value was previously true.
        /// An effect of this method is you can now be sure that the value is false, but you
        /// do not know if you were the thread to make the transition.
        /// </summary>
        public bool TryTransitionTrueToFalse()
        {
            return Interlocked.CompareExchange(ref this.value, valueFalse, valueTrue) == valueTrue;
        }

        #region Cast operators

        public static implicit operator AtomicBool(bool value)
        {
            return new AtomicBool(value);
        }

        public static implicit operator bool(AtomicBool value)
        {
            return value.value != valueFalse;
        }

        #endregion
    }
}
