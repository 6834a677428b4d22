/*
 * A singleton beat source driven by a System.Timers.Timer. While the timer is enabled, each tick
 * calls DoBeat, which advances the shared BeatInputSource counter and then raises OnBeat with a
 * "Beat" GenericMessage, followed by Beat. Enabled and Interval pass through to the timer and
 * raise their change events only when the value differs. Starting the service registers the beat
 * input source and this message producer, and stopping clears the started flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Timers;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Run;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Master;

namespace org.symefen.lumos.Kernel.Beat
{
    public class ManualBeatProvider : ILumosService, IMessageProducer, IBeatProvider
    {
        /// <summary>
        /// Built when the type initializes, and the constructor is private, so getInstance always
        /// returns this one object.
        /// </summary>
        private static readonly ManualBeatProvider instance = new ManualBeatProvider();

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (ManualBeatProvider));
        /// <summary>
        /// There is no SynchronizingObject, so Elapsed is raised on a thread-pool thread and Beat
        /// listeners run there.
        /// </summary>
        private readonly Timer timer = new Timer();
        private bool _isStarted;

        private ManualBeatProvider()
        {
            timer.Elapsed += Timer_Elapsed;
        }

        #region IMessageProducer implementation

        string IMessageProducer.ProducerID
        {
            get { return "ManualBeatProvider"; }
        }

        #endregion

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed can still arrive just after the timer is disabled, so the flag is checked
            // again before beating.
            if (this.Enabled)
                DoBeat();
        }

        internal void DoBeat()
        {
            // The counter is advanced before either event fires, so listeners read the new beat
            // count.
            BeatInputSource.getInstance().IncrementBeat();

            if (OnBeat != null)
                OnBeat(new GenericMessage("Beat"));
            if (this.Beat != null)
                this.Beat(this, EventArgs.Empty);
        }

        #region Singleton accessor

        public static ManualBeatProvider getInstance()
        {
            return instance;
        }

        #endregion

        #region IBeatProvider Members

        public string Name
        {
            get { return "ManuelBeat"; }
        }

        public string ID
        {
            get { return "MANUELBEAT"; }
        }

        public event LumosMessageEvent OnBeat;

        public event EventHandler Beat;
        public event EventHandler EnabledChanged;
        public event EventHandler IntervalChanged;

        public bool Enabled
        {
            get { return timer.Enabled; }
            set
            {
                if (timer.Enabled == value) return;
                timer.Enabled = value;
                if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
            }
        }

        public double Interval
        {
            get
            {
                return timer == null
                           ? 0
                           : timer.Interval;
            }
            set
            {
                // An unchanged value returns without a beat. A new value beats at once even while
                // disabled, and a running timer restarts its count, so changing 500 to 400 ms
                // gives a beat now and the next one 400 ms later.
                if (timer.Interval == value) return;
                timer.Interval = value;
                DoBeat();
                if (IntervalChanged != null) IntervalChanged(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Implementation of ILumosService

        string IService.ServiceName
        {
            get { return GetType().Name; }
        }

        bool IService.IsStarted
        {
            get { return _isStarted; }
        }

        void IService.startService()
        {
            InputManager.getInstance().RegisterSource(BeatInputSource.getInstance());

            MessageManager.getInstance().registerMessageProducer(this);

            _isStarted = true;
        }

        void IService.stopService()
        {
            _isStarted = false;
        }

        void IService.StartupFinished()
        {
        }

        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get
            {
                var myList = new System.Collections.Generic.List<Type>();

                return myList.AsReadOnly();
            }
        }

        #endregion
    }
}
