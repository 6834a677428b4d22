using System;
using org.symefen.lumos.Kernel.Scene.Fade;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Scene.Delay
{
    /// <summary>
    /// Wraps another output value and holds its output back until the delay has run out; every
    /// other member passes straight through to the wrapped value.
    /// </summary>
    public sealed class DelayDecorator : IOutputValue
    {
        #region Konstruktoren
        public DelayDecorator(IOutputValue member, long delayTime, long delayDownTime, long? delayTime2)
        {
            this.member = member;
            DelayTime = delayTime;
            DelayDownTime = delayDownTime;
            DelayTime2 = delayTime2;
        }
        #endregion

        #region IOutputValue Members

        public EOutputResult setOutputTime(long timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn,
            IMixerRegister register, IProcessable fader)
        {
            // A NaN delay percentage counts as finished, so the wrapped value is output at once
            // instead of being held forever.
            if (delayPercent < 1 && !Double.IsNaN(delayPercent))
            {
                //Falls die Ausgabe zum ersten Mal hier auftaucht, soll der vorherige Wert aus dem Register entfernt
                //werden.
                if (context != null && context.DelayRemove)
                    register.removePropertyValue(Property.getDevicePropertyID(), fader, ID);
                return EOutputResult.CONTINUE_OUTPUT;
            }
            // Once the delay is over the wrapped value always gets a delay percentage of 1, and
            // DELAY_DONE is added to whatever result it reports.
            return member.setOutputTime(timeInMsAbs, 1, fadePercent, fadeIn, register, fader) | EOutputResult.DELAY_DONE;
        }

        public IOutputValue clone()
        {
            // The wrapped value is cloned as well, so the copy never shares it with the original;
            // the context is copied over as the same reference.
            var o = member.clone();
            var res = new DelayDecorator(o, DelayTime, DelayDownTime, DelayTime2);
            res.context = context;
            return res;
        }

        public string SourceEntryID
        {
            get { return member.SourceEntryID; }
            set { member.SourceEntryID = value; }
        }

        public bool IsDynamicValue
        {
            get { return member.IsDynamicValue; }
        }

        public long DelayTime { get; set; }

        public long DelayDownTime { get; set; }

        /// <summary>
        /// Der zweite Wert für die Verzögerung, der bei Gruppenadditionen verwendet werden kann.
        /// </summary>
        public long? DelayTime2 { get; set; }

        /// <summary>
        /// Die Fade-Up-Zeit in Millisekunden.
        /// </summary>
        public long FadeTime
        {
            get { return member.FadeTime; }
            set { member.FadeTime = value; }
        }

        /// <summary>
        /// Die Fade-Down-Zeit in Millisekunden.
        /// </summary>
        public long FadeDownTime
        {
            get { return member.FadeDownTime; }
            set { member.FadeDownTime = value; }
        }

        /// <summary>
        /// Der zweite Wert für die Fade-Time, der bei Gruppenadditionen verwendet werden kann.
        /// </summary>
        public long? FadeTime2
        {
            get { return member.FadeTime2; }
            set { member.FadeTime2 = value; }
        }

        /// <summary>
        /// Gibt die relevante Delay-Up-Zeit für Gruppenadditionen zurück.
        /// Diese ist DelayTime2 oder - falls dieser null ist - DelayTime.
        /// </summary>
        /// <returns>Delay-Up in ms.</returns>
        public long GetDelayTime()
        {
            // DelayTime2 replaces both the up and the down delay when set, e.g. DelayTime 500,
            // DelayDownTime 800 and DelayTime2 200 give 200 for both.
            return DelayTime2 ?? DelayTime;
        }

        /// <summary>
        /// Gibt die relevante Delay-Down-Zeit für Gruppenadditionen zurück.
        /// Diese ist DelayTime2 oder - falls dieser null ist - DelayDownTime.
        /// </summary>
        /// <returns>Delay-Down in ms.</returns>
        public long GetDelayDownTime()
        {
            return DelayTime2 ?? DelayDownTime;
        }

        /// <summary>
        /// Gibt die relevante Fade-Up-Zeit für Gruppenadditionen zurück.
        /// Diese ist FadeTime2 oder - falls dieser null ist - FadeTime.
        /// </summary>
        /// <returns>Fade-Up in ms.</returns>
        public long GetFadeTime()
        {
            // The choice between FadeTime2 and FadeTime is left to the wrapped value.
            return member.GetFadeTime();
        }

        /// <summary>
        /// Gibt die relevante Fade-Down-Zeit für Gruppenadditionen zurück.
        /// Diese ist FadeTime2 oder - falls dieser null ist - FadeDownTime.
        /// </summary>
        /// <returns>Fade-Down in ms.</returns>
        public long GetFadeDownTime()
        {
            return member.GetFadeDownTime();
        }

        /// <summary>
        /// Gibt den Zeitstempel <see cref="HALTimestamp" /> der letzten Ausgabeberechnung zurück.
        /// </summary>
        public HALTimestamp Timestamp
        {
            get { return member.Timestamp; }
        }

        /// <summary>
        /// Liefert die zugehörige Geräte-Eigenschaft.
        /// </summary>
        public IDeviceProperty Property
        {
            get { return member.Property; }
        }

        /// <summary>
        /// Liefert die ID der Eigenschaft.
        /// </summary>
        public long ID
        {
            get { return member.ID; }
        }

        /// <summary>
        /// Sollte notwendige Initialisierungen enthalten.
        /// </summary>
        /// <param name="context">Context enthält Verweise auf das Ziel Gerät und der Factory</param>
        /// <param name="timestamp">Dient als Startzeitpunkt und Referenzzeit für alle Berechnungen.</param>
        /// <param name="halTimestampOffset">The HAL timestamp offset.</param>
        public void start(FadeableContext context, RegisterTimestamp timestamp, ulong halTimestampOffset)
        {
            // The context must be stored before the wrapped value starts, because setOutputTime
            // reads its DelayRemove flag.
            this.context = context;
            member.start(context, timestamp, halTimestampOffset);
        }

        /// <summary>
        /// Liefert eine für die Mischung vorbereitete Repäsentation des Wertes <see cref="IPropertyValue"/>.
        /// </summary>
        /// <returns>Gibt <see cref="IPropertyValue"/> zurück</returns>
        public IPropertyValue getPropertyValue()
        {
            return member.getPropertyValue();
        }

        #endregion

        #region Methoden
        /// <summary>
        /// Gibt einen Text-Repräsentanten des Objektes zurück.
        /// </summary>
        /// <returns>canonical representation of object</returns>
        public override string ToString()
        {
            // Only the up delay shows in the text; DelayDownTime and DelayTime2 are left out.
            return member + ", Delay = " + DelayTime;
        }
        #endregion

        #region Variablen
        private readonly IOutputValue member;
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (DelayDecorator));
        private FadeableContext context;

        #endregion
    }
}
