namespace org.symefen.lumos.src.Kernel.Input.v2 {
    /// <summary>
    /// Keeps the last Size values in a ring; PointInTimeAverageValue is their mean (0 while
    /// empty).
    /// </summary>
    public class AverageRoundBuffer {
        private readonly double[] _values;
        private readonly object _lock = new object();
        private int _next;
        private int _count;
        private double _sum;

        public AverageRoundBuffer(int size) {
            _values = new double[size];
        }

        public int Size => _values.Length;

        /// <summary>
        /// Setting adds a value and drops the oldest once the ring is full.
        /// </summary>
        public double CurrentValue {
            get {
                lock (_lock) {
                    return _count == 0 ? 0d : _values[(_next + _values.Length - 1) % _values.Length];
                }
            }
            set {
                lock (_lock) {
                    if (_count == _values.Length) _sum -= _values[_next];
                    else _count++;
                    _values[_next] = value;
                    _sum += value;
                    _next = (_next + 1) % _values.Length;
                }
            }
        }

        public double PointInTimeAverageValue {
            get {
                lock (_lock) {
                    return _count == 0 ? 0d : _sum / _count;
                }
            }
        }
    }
}
