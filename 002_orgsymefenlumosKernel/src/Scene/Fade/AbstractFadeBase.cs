using System;
using org.symefen.lumos.Kernel.Mixer.Register;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Base class for all FadeOut and FadeIn scene drawing routines.
    /// </summary>
    public abstract class AbstractFadeBase
    {
        /// <summary>
        /// Gets the fadeable context.
        /// </summary>
        /// <value>
        /// The context.
        /// </value>
        protected abstract FadeableContext Context
        {
            get;
        }

        /// <summary>
        /// Gets the register owning the scene list.
        /// </summary>
        /// <value>
        /// The register.
        /// </value>
        public IMixerRegister Register { get; private set; }

        /// <summary>
        /// Gets the time in milliseconds since the start of the fade handler.
        /// </summary>
        /// <value>
        /// The time in milliseconds absolute to the fade handler start.
        /// </value>
        /// <remarks>This is relative to the fade start time and NOT normalized to the scene cut!</remarks>
        protected virtual long TimeInMsAbs
        {
            get
            {
                return Register.SceneListTimestamp.TimestampMilliseconds - startTime;
            }
        }

        /// <summary>
        /// Gets the time in milliseconds since the last step.
        /// </summary>
        /// <value>
        /// The time in milliseconds since last step.
        /// </value>
        protected virtual long TimeInMsFade
        {
            get
            {
                return Register.SceneListTimestamp.TimestampMillisecondsDelta;
            }
        }

        /// <summary>
        /// Gets the time in 100ns since the last step.
        /// </summary>
        /// <value>
        /// The time in 100ns since last step.
        /// </value>
        protected virtual long TimeIn100NsFade
        {
            get
            {
                return Register.SceneListTimestamp.Timestamp100NanosecondsDelta;
            }
        }

        /// <summary>
        /// Triggered when processing of this fade setting began.
        /// </summary>
        public event EventHandler<SceneFadeArgs> ProcessStart;
        /// <summary>
        /// Triggered when processing of this fade setting ends.
        /// </summary>
        public event EventHandler<SceneFadeArgs> ProcessStop;

        /// <summary>
        /// Triggered when the fade state changed.
        /// </summary>
        public event EventHandler<SceneFadeArgs> FadeChanged;
        /// <summary>
        /// Triggered when the fade process was aborted. The fade did not finish and is not in progress any more.
        /// </summary>
        public event EventHandler<SceneFadeArgs> FadeAborted;

        /// <summary>
        /// Triggered when the fade finished regularly.
        /// </summary>
        /// <remarks>This means it did not get aborted!</remarks>
        public event EventHandler<SceneFadeArgs> FadeFinished;
        /// <summary>
        /// Triggered when the fade started.
        /// </summary>
        public event EventHandler<SceneFadeArgs> FadeStarted;

        private long startTime;
        private readonly string id;
        private static int idCounter = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractFadeBase"/> class.
        /// </summary>
        protected AbstractFadeBase()
        {
            var idd = idCounter++;
            id = idd.ToString();

            FadeIn = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="AbstractFadeBase"/> class.
        /// </summary>
        ~AbstractFadeBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string ID { get { return id; } }

        /// <summary>
        /// Gets or sets the scene offset.
        /// </summary>
        /// <value>
        /// The scene offset that was applied on the scene list timestamp when this fade handler was started. (It's the absolute offset to that timestamp in [ms])
        /// </value>
        public long SceneOffset { get; set; }

        /// <summary>
        /// Gets or sets the fade time of a scene cut.
        /// </summary>
        /// <value>
        /// The fade time of the scene. (In [ms])
        /// </value>
        public long SceneFadeTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the fade is in/out.
        /// </summary>
        /// <value>
        ///   <c>true</c> if fade in; otherwise/default; <c>false</c> means fade out.
        /// </value>
        public virtual bool FadeIn
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the current fade state. See <see cref="FadeState"/>.
        /// </summary>
        /// <value>
        /// The current fade state.
        /// </value>
        public double FadeState { get; protected set; }

        /// <summary>
        /// Starts the fade drawing handling. To be called before any <see cref="Tick(FrameSet)"/> call.
        /// </summary>
        /// <param name="register">The register that owns the scene list.</param>
        public void start(IMixerRegister register)
        {
            this.Register = register;
            startTime = Register.SceneListTimestamp.TimestampMilliseconds;

            startHook();

            FadeState = 0f;
            OnProcessStart(FadeState, -1, EFadeType.UNKNOWN);
        }

        /// <summary>
        /// Called by <see cref="start(IMixerRegister)" /> to do special stuff on this actions start.
        /// </summary>
        protected virtual void startHook()
        {
            // no op
        }

        /// <summary>
        /// Generates the <see cref="ProcessStart" /> event.
        /// </summary>
        /// <param name="state">The current fader state.</param>
        /// <param name="index">The current scene list index.</param>
        /// <param name="type">The current scene list entry type.</param>
        protected virtual void OnProcessStart(double state, int index, EFadeType type)
        {
            ProcessStart?.Invoke(this, new SceneFadeArgs(state, index, type));
        }

        /// <summary>
        /// Called when <see cref="FadeState" /> changed.
        /// </summary>
        /// <param name="state">The (new) fader state.</param>
        /// <param name="index">The index of the current scene.</param>
        /// <param name="type">The scene type.</param>
        protected virtual void OnFadeChanged(double state, int index, EFadeType type)
        {
            OnFadeChanged(new SceneFadeArgs(state, index, type));
        }

        /// <summary>
        /// Called when this instance [fade changed].
        /// </summary>
        /// <param name="args">The <see cref="SceneFadeArgs"/> instance containing the event data.</param>
        protected virtual void OnFadeChanged(SceneFadeArgs args)
        {
            FadeChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Called when this instance [fade aborted].
        /// </summary>
        /// <param name="args">The <see cref="SceneFadeArgs"/> instance containing the event data.</param>
        protected virtual void OnFadeAborted(SceneFadeArgs args)
        {
            FadeAborted?.Invoke(this, args);
        }

        /// <summary>
        /// Called when the fade processing ended by itself. (Not aborted).
        /// </summary>
        /// <param name="state">The end state.</param>
        /// <param name="index">The scene list index.</param>
        /// <param name="type">The scene list entry type.</param>
        protected virtual void OnProcessStop(double state, int index, EFadeType type)
        {
            ProcessStop?.Invoke(this, new SceneFadeArgs(state, index, type));
        }

        /// <summary>
        /// Called when the fade processing started. <see cref="OnProcessStart(double, int, EFadeType)" /> will be called first.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="index">The index.</param>
        /// <param name="type">The type.</param>
        protected virtual void OnFadeStarted(double state, int index, EFadeType type)
        {
            OnFadeStarted(new SceneFadeArgs(state, index, type));
        }

        /// <summary>
        /// Called when this instance [fade started].
        /// </summary>
        /// <param name="args">The <see cref="SceneFadeArgs"/> instance containing the event data.</param>
        protected virtual void OnFadeStarted(SceneFadeArgs args)
        {
            FadeStarted?.Invoke(this, args);
        }

        /// <summary>
        /// Called when the fade processing stopped on its own. This is not called when aborted.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="index">The index.</param>
        /// <param name="type">The type.</param>
        protected virtual void OnFadeFinished(double state, int index, EFadeType type)
        {
            OnFadeFinished(new SceneFadeArgs(state, index, type));
        }

        /// <summary>
        /// Called when this instance [fade finished].
        /// </summary>
        /// <param name="args">The <see cref="SceneFadeArgs"/> instance containing the event data.</param>
        protected virtual void OnFadeFinished(SceneFadeArgs args)
        {
            FadeFinished?.Invoke(this, args);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // clear handler
            ProcessStart = null;
            ProcessStop = null;
            FadeChanged = null;
            FadeFinished = null;
            FadeStarted = null;
            FadeAborted = null;
        }
    }
}
