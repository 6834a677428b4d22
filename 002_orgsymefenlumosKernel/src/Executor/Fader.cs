/*
 * Ramps a value from a start to an end value over a given number of milliseconds, passing each
 * step to ValueSetter from a timer that fires every 10 ms on the thread pool. Init sets up the
 * ramp and Run starts it. Changing EndValue or Time recomputes the step from the current value and
 * restarts a fade that reached its end without being stopped.
 */
using System;
using System.Threading;

namespace org.symefen.lumos.Kernel.Executor
{
    public class Fader : IDisposable
    {
        public readonly Action<double> ValueSetter;
        private Timer _timer;
        private double _d;

        public Fader(Action<double> valueSetter)
        {
            ValueSetter = valueSetter;
        }

        private double _value;
        private bool _down;
        private double _endValue;
        private double _startValue;
        private int _time;
        private bool _isRunning;
       
        public void Init(double startValue, double endValue, int time)
        {
            if(IsRunning()) Stop();
            _value = startValue;
            _time = time;
            _startValue = startValue;
            // Assigned last so the step uses the new start value and time; Init does not start the
            // timer.
            EndValue = endValue;
        }

        private void tick(Object sender)
        {
            _value += _d;
            // Once the end is reached or passed, this clamps the value and disposes the timer but
            // leaves _isRunning set, so the EndValue and Time setters can restart it.
            if (!_down && _value >= EndValue || _down && _value <= EndValue)
            {
                _timer.Dispose();
                _timerDisposed = true;
                _value = EndValue;
            }
            if (ValueSetter != null) ValueSetter(_value);
        }

        private void calculateD(double startValue, double endValue, int time)
        {
            // Step per 10 ms tick, with time in milliseconds: going from 0 to 1 over 1000 ms gives
            // 0.01, which reaches the end after 100 ticks.
            _d = (endValue-startValue)/(time)*10;
        }

        public double EndValue
        {
            get { return _endValue; }
            set
            {
                _endValue = value;
                calculateD(_value, value, _time);
                _down = _d < 0;
                if (_value != _endValue && _isRunning && !IsRunning()) Run();
            }
        }

        public double StartValue { get { return _startValue; } }

        public int Time
        {
            get { return _time; }
            set
            {
                _time = value;
                calculateD(_value, _endValue, value);
                if (_value != _endValue && _isRunning && !IsRunning()) Run();
            }
        }

        public void Run()
        {
            _timer = new Timer(tick, null, 0, 10);
            _isRunning = true;
            _timerDisposed = false;
        }

        public void Stop()
        {
            _isRunning = false;
            _timerDisposed = true;
            if (_timer != null) _timer.Dispose();
        }

        public bool IsRunning()
        {
            return _isRunning && _timer != null && !_timerDisposed;
        }

        private bool _timerDisposed;

        public void Dispose()
        {
            Stop();
        }
    }
}
