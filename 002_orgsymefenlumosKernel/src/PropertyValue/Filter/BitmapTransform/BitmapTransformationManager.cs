/*
 * Runs bitmap-to-matrix rendering on one dedicated background thread that owns the XNA
 * MatrixRendering instance. Initialization registers the manager with the NamingManager and starts
 * that thread. It then waits up to ten seconds for XNA to come up, while a watchdog inside the
 * thread gives up after fifteen. TransformBitmap turns its layout options into RenderParams,
 * queues a WorkItem on the blocking collection and waits on that item's monitor for up to one
 * second. The worker renders under the shared XNA synchronization object, sets the item's flags
 * and pulses it. Shutdown completes the queue, which ends the worker loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using org.symefen.lumos.Kernel.Run;
using Microsoft.Xna.Framework.Graphics;
using org.symefen.lumos.Kernel.PropertyType;
using System.Runtime.ExceptionServices;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Kernel.Log;
using LumosLIB.XNA;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter.BitmapTransform
{
    public class BitmapTransformationManager : AbstractManagerAndService, ILumosManager, IManager
    {
        /// <summary>
        /// The single instance is created by the static initializer; the private constructor leaves
        /// getInstance as the only way to reach it.
        /// </summary>
        private static readonly BitmapTransformationManager instance = new BitmapTransformationManager();

        private BitmapTransformationManager() { }

        public static BitmapTransformationManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Used as the key for the naming mapping that initialize registers and shutdown removes.
        /// </summary>
        public string Name
        {
            get
            {
                return GetType().Name;
            }
        }

        /// <summary>
        /// Written by the worker thread: IsXNAInitialized once the renderer is ready, and cleared
        /// again when the worker loop ends; IsXNAError when creating the renderer fails or the
        /// watchdog times out.
        /// </summary>
        public bool IsXNAInitialized { get; private set; }
        public bool IsXNAError { get; private set; }

        protected override bool IsInitializedHook
        {
            get
            {
                // Initialization counts as finished only once XNA has either come up or failed, so
                // the manager is not reported ready while the worker is still starting.
                return base.IsInitializedHook && (IsXNAInitialized || IsXNAError);
            }
        }

        /// <summary>
        /// Also referenced by the watchdog, which aborts this thread if XNA startup hangs.
        /// </summary>
        Thread bitmapThread;

        void IManager.initialize()
        {
            NamingManager.getInstance().registerMapping(Name, lookupBitmapTransformationManager);

            log.Info("Graphics devices: {0}", XNATools.CheckGraphicsCard());
            log.Info("Graphics devices found in XNA: {0}", XNATools.CheckGraphicsCardXNA());

            // The worker must be running before the wait loop below, because only the worker sets
            // IsXNAInitialized.
            bitmapThread = new Thread(BitmapThreadRun);
            bitmapThread.Name = "BitmapThread";
            bitmapThread.IsBackground = true;
            bitmapThread.Start();
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 10 ms. Returning after ten seconds without success leaves
            // IsXNAInitialized false, and TransformBitmap returns false until the worker sets it.
            while (true)
            {
                // Maximal 10 Sekunden warten bis man zurückkehrt
                if (sw.Elapsed.Seconds >= 10)
                    break;
                // Wenn initialisiert kann break werden.
                if (IsXNAInitialized)
                    break;
                // Wenn noch nich initialisiert wird auf initialisierung gewartet.
                Thread.Sleep(10);
            }
            sw.Stop();
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
            NamingManager.getInstance().deregisterMapping(Name);
            // Lets GetConsumingEnumerable in the worker finish once the queued items are drained,
            // so the thread leaves its loop and clears IsXNAInitialized.
            _blockingCollection.CompleteAdding();
        }

        bool IManager.IsInitialized { get { return base.IsInitialized; } }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                // NamingManager is listed because initialize and shutdown register and deregister
                // the name mapping there.
                List<Type> retVal = new List<Type>()
                {
                    typeof(NamingManager)
                };
                return retVal.AsReadOnly();
            }
        }

        /// <summary>
        /// Ignores the path parts and the pointer and returns this manager for every lookup.
        /// </summary>
        private object lookupBitmapTransformationManager(string[] parts, int pointer)
        {
            return this;
        }

        /// <summary>
        /// One queued render request. The requester waits on it as a monitor; the worker sets Error
        /// and Timeout, and the requester sets Terminate after it gives up waiting.
        /// </summary>
        private class WorkItem
        {
            public readonly RenderParams Work;
            public WorkItem(RenderParams param)
            {
                this.Work = param;
            }
            public bool Terminate { get; set; }
            public bool Error { get; set; }
            public bool Timeout { get; set; }
        }

        /// <summary>
        /// Unbounded queue between requesting threads and the single worker thread.
        /// </summary>
        private readonly BlockingCollection<WorkItem> _blockingCollection = new BlockingCollection<WorkItem>();

        /// <summary>
        /// Names for the filter argument of TransformBitmap, which parses them into TextureFilter.
        /// </summary>
        public static string[] Filters { get { return new string[] { "Linear", "Point", "Anisotropic" }; } }

        /// <summary>
        /// Every TextureAddressMode member name, matching what the wrapMode argument is parsed
        /// into.
        /// </summary>
        public static string[] WrapModes { get { return Enum.GetNames(typeof(TextureAddressMode)); } }

        /// <summary>
        /// Created and used only on the worker thread.
        /// </summary>
        MatrixRendering renderer;

        /// <summary>
        /// Renders the source image into a matrix of the given size.
        /// </summary>
        /// <param name="sourceImage">Image to be transformed</param>
        public bool TransformBitmap(
            System.Drawing.Bitmap sourceImage,
            out Matrix targetMatrix,
            int targetWidth = 1,
            int targetHeight = 1,
            float scroll_X = 0f,
            float scroll_Y = 0f,
            float scale_X = 0f,
            float scale_Y = 0f,
            float rotation = 0f,
            string imageLayoutMode = "",
            string filter = "Linear",
            string wrapMode = "Wrap"
            )
        {
            // Assigned first so the out parameter is set on the early-return paths.
            targetMatrix = null;

            if (!IsXNAInitialized)
            {
                // Logs only while XNA is still starting; after a failure the call returns false
                // silently.
                if (!IsXNAError)
                    log.Debug("MatrixRendering not initialized.");

                return false;
            }

            if (sourceImage == null)
                throw new ArgumentNullException("sourceImage");

            RenderParams renderParams = new RenderParams();

            // Aspect ratio of the source; for example, 200x100 gives 2.
            float ratio = (float)sourceImage.Width / (float)sourceImage.Height;
            if (!string.IsNullOrEmpty(imageLayoutMode))
            {
                // Matching ignores case. Take a 200x100 source (ratio 2) and a 20x10 target.
                // "stretch" halves the Y scale and scroll, and "adjust" doubles the X scale and
                // scroll; both then continue into "fill". "fill" divides each scale by target size
                // over source size (20/200 and 10/100), so a scale of 1 becomes 10 on both axes.
                // Unknown modes leave the values unchanged.
                switch (imageLayoutMode.ToLowerInvariant())
                {
                    case "stretch":
                        scale_Y /= ratio;
                        scroll_Y /= ratio;
                        goto case "fill";
                    case "adjust":
                        scale_X *= ratio;
                        scroll_X *= ratio;
                        goto case "fill";
                    case "fill":
                        scale_X /= (float)targetWidth / (float)sourceImage.Width;
                        scale_Y /= (float)targetHeight / (float)sourceImage.Height;
                        break;
                    default:
                        break;
                }
            }

            renderParams.Scaling = new Vector2() { X = scale_X, Y = scale_Y };
            // The scroll offset is negated to become the rotation point.
            renderParams.RotationPoint = new Vector2() { X = -scroll_X, Y = -scroll_Y };
            renderParams.SourceImage = sourceImage;
            renderParams.TargetWidth = targetWidth;
            renderParams.TargetHeight = targetHeight;
            // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not a
            // member of the enum.
            renderParams.Filter = (TextureFilter)Enum.Parse(typeof(TextureFilter), filter);
            renderParams.WrapMode = (TextureAddressMode)Enum.Parse(typeof(TextureAddressMode), wrapMode);
            renderParams.Rotation = rotation;

            renderParams.TargetType = RenderTargetType.Matrix;

            WorkItem workItem = new WorkItem(renderParams);
            bool success = false;
            // The lock is taken before the item is queued, so the worker's lock(item) before Pulse
            // cannot run until Monitor.Wait releases it, and the pulse cannot be lost. Wait
            // reacquires the lock, or returns false after one second.
            lock (workItem)
            {
                    _blockingCollection.Add(workItem);
                    if (!Monitor.Wait(workItem, 1000))
                    {
                        log.Error("Timeout waiting for MatrixProcessing!");
                        workItem.Terminate = true; // Will not render items where the worker believes the requesting process timed out
                    }
                    else
                        success = true;
            }
            // Read even when waiting timed out; only the return value tells whether rendering
            // succeeded.
            targetMatrix = renderParams.TargetMatrix;

            // True only if the worker pulsed in time, obtained the XNA lock and rendered without
            // an exception.
            return success && !workItem.Error && !workItem.Timeout;
        }

        /// <summary>
        /// The attribute lets the catch blocks below also receive corrupted-state exceptions, which
        /// the runtime otherwise does not deliver to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void BitmapThreadRun()
        {
            // Watchdog: after fifteen seconds, if initialization has neither succeeded nor failed,
            // it aborts the worker and marks XNA as failed.
            Thread wd = new Thread(() =>
            {
                Thread.Sleep(15000); // Wait 15 seconds
                if (!IsXNAError && !IsXNAInitialized)
                {
                    bitmapThread.Abort();
                    log.Error("Timeout initializing XNA.");
                    IsXNAError = true;
                }
            });
            wd.IsBackground = true;
            wd.Start();

            {
                try
                {
                    // Created here, so a missing window system (Mono without X) is an XNA error.
                    renderer = new MatrixRendering();
                    renderer.Initialize();
                    IsXNAInitialized = true;
                    log.Info("succesfully initialized XNA. YEAH!");
                }
                catch (Exception ex)
                {
                    // On failure the worker returns without consuming the queue. Because
                    // IsXNAInitialized stays false, TransformBitmap returns false before queuing
                    // anything.
                    IsXNAError = true;
                    log.Error("Error initializing XNA", ex);
                    return;
                }

                try
                {
                    // Blocks until an item arrives, and ends after CompleteAdding once the queue
                    // is empty.
                    foreach (WorkItem item in _blockingCollection.GetConsumingEnumerable())
                    {
                        // Requests whose caller already gave up are skipped without rendering or
                        // pulsing.
                        if (item.Terminate)
                        {
                            continue;
                        }
                        try
                        {
                            try
                            {
                                // If the shared XNA synchronization object cannot be obtained
                                // within 500 ms, the item is marked Timeout instead of being
                                // rendered.
                                if(Monitor.TryEnter(XNATools.XNASynchronizationObject, 500))
                                    renderer.Render(item.Work);
                                else
                                    item.Timeout = true;
                            }
                            catch (Exception ex)
                            {
                                log.Error("Error in processing Workitem!", ex);
                                item.Error = true;
                            }
                        }
                        finally
                        {
                            // Released only when this thread holds it, which is not the case after
                            // a failed TryEnter.
                            if (Monitor.IsEntered(XNATools.XNASynchronizationObject))
                                Monitor.Exit(XNATools.XNASynchronizationObject);
                        }
                        // Pulsed even after an error or timeout so the waiting caller wakes and
                        // reads the flags.
                        lock (item)
                        {
                            Monitor.Pulse(item);
                        }
                    }
                }
                finally
                {
                    // Cleared whenever the loop ends, so later TransformBitmap calls return false
                    // at once.
                    IsXNAInitialized = false;
                }
            }
        }
    }
}
