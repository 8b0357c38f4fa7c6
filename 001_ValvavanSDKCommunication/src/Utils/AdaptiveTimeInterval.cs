namespace Valvavan.SDK.Communication.Utils
{
    /// <summary>
    /// Represents a time interval that can change between calls to Next() method.
    /// </summary>
    public class AdaptiveTimeInterval
    {
        readonly int _initial;
        readonly int _increment;
        readonly int _max;
        int _value;

        /// <summary>
        /// Create an instance of AdaptiveTimeInterval
        /// </summary>
        /// <param name="initial">The first value that will be returned by the Next() method.</param>
        /// <param name="increment">Each next call to Next() method will return the value that is increased on this number.</param>
        /// <param name="max">Parameter that limits a returned values.</param>
        public AdaptiveTimeInterval(int initial, int increment, int max)
        {
            _initial = initial;
            _increment = increment;
            _max = max;
            _value = initial;
        }

        public int Next()
        {
            int value = _value;
            if (_value < _max)
                _value = System.Math.Min(_value + _increment, _max);

            return value;
        }

        public int Reset()
        {
            _value = _initial;
            return _value;
        }
    }
}
