/*
 * Scores how alike each pair of gobo images is and stores the scores in a CorrelationRepository.
 * Init checks that all images share one width and one height, and sets the normalising maximum
 * from that size. DoCorrelation deals the images round-robin into bags and lists every pair of
 * bags. It then runs worker tasks, and each task claims a bag pair whose bags no other worker
 * holds at that moment. For each claimed pair, correlateGobos compares every image in the two bags
 * with every other image. Each difference is the smallest ssd over renders of one image at several
 * scales and rotations, and it is turned into a 0–100 score.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using Bitmap = System.Drawing.Bitmap;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    class Crosscorrelation : ICrosscorrelation
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<Crosscorrelation>();

        /// <summary>
        /// Step, in percent, of the scale loop in correlate and correlateUnsafe. That loop runs
        /// from -20 to 20.
        /// </summary>
        private readonly int ScaleDelta;
        /// <summary>
        /// Step, in degrees, of the rotation loop. For example, a step of 45 gives 8 angles per
        /// scale.
        /// </summary>
        private readonly int RotationDelta;

		/// <summary>
		/// Matches the Init formula for a 32x32 image, because (31+1)^4 = 32^2·32^2. Init replaces
		/// this value whenever it receives at least one gobo.
		/// </summary>
		private double MAX_VALUE = Math.Sqrt(3 * Math.Pow(31 + 1, 4) * Math.Pow(255, 4));

        public Crosscorrelation(int scaleDelta, int rotationDelta)
        {
            // Both render loops advance by these steps, so the lower bound of 1 is what lets them
            // end. For example, ScaleDelta 5 gives 9 scales, and RotationDelta 30 gives 12 angles,
            // so each image pair takes 108 renders.
            ScaleDelta = scaleDelta.Limit(1, 20);
            RotationDelta = rotationDelta.Limit(1, 180);
        }

        /// <summary>
        /// Set only by Init. DoCorrelation reads them, so Init must run first.
        /// </summary>
        IReadOnlyDictionary<Gobo,Image> _loadedGobos;
        CorrelationRepository _repo;

        /// <summary>
        /// Initializes correlation method using given Gobos & Repository
        /// </summary>
        /// <param name="gobos">Gobos to compare</param>
        /// <param name="repo">Repo to write results to</param>
        public void Init(IReadOnlyDictionary<Gobo, Image> loadedGobos,CorrelationRepository repo)
        {
            if (repo == null)
                throw new ArgumentNullException("repo");
            if (loadedGobos == null)
                throw new ArgumentNullException("loadedGobos");
            _loadedGobos = loadedGobos;
            _repo = repo;

			// ssd walks the first image's size and reads the second image at the same coordinates,
			// so every gobo must have equal dimensions.
			if (loadedGobos.Values.Select(c => c.Width).Same() == false)
				throw new ArgumentException("Some Gobos Width is different!");

			if (loadedGobos.Values.Select(c => c.Height).Same() == false)
				throw new ArgumentException("Some Gobos Height is different!");

            if (loadedGobos.NotEmpty())
            {
                Image image = loadedGobos.Values.First();
                // Each channel's sum in ssd is at most W·H·255², so ssd can return at most
                // sqrt(3)·W·H·255². For 64x64 images that is about 4.61e8. correlateGobos divides
                // by this value to turn a difference into a percentage.
                MAX_VALUE = Math.Sqrt(3 * Math.Pow(image.Width, 2) * Math.Pow(image.Height, 2) * Math.Pow(255, 4));
            }
        }

        /// <summary>
        /// Do correlating of all initialized Gobos.
        /// Parameter Degree specifies how many resources to use for correlating.
        /// </summary>
        /// <param name="status">Current Status at correlation startup.</param>
        public void DoCorrelation(CorrelationStatus status)
        {
            if (_loadedGobos.Empty())
                return;

            if(HALSettings.CorrelateUnsafe)
                log.Debug("Correlating using Unsafe Correlation.");
            else
                log.Debug("Correlating using Safe Correlation.");

            if(status.UseWholeCPU)
                log.Info(status.UseCPUReason);
            else
                log.Info("Using {0} CPU while Correlating.", status.Degree);

            log.Info("Correlating {0} Gobos", _loadedGobos.Count);
            // workInProgress maps each worker's key to the bag pair it is processing. locker
            // guards both workCombinations and workInProgress.
            List<List<KeyValuePair<Gobo, Image>>> workBags = new List<List<KeyValuePair<Gobo, Image>>>();
            List<Pair<int, int>> workCombinations = new List<Pair<int, int>>();
            Dictionary<object, Pair<int, int>> workInProgress = new Dictionary<object, Pair<int, int>>();
            object locker = new object();
            // For example, Degree 4 with 200 gobos gives min(48, 50) = 48 bags. The bag count is
            // then bounded to 2..96.
            int bagSize = Math.Min(status.Degree * 12, _loadedGobos.Count / 4).Limit(2, 96);
            for (int i = 0; i < bagSize; i++)
                workBags.Add(new List<KeyValuePair<Gobo, Image>>());

            log.Debug("Created {0} Bags for correlation", workBags.Count);

            int currentBag = 0;
            // Gobo k goes into bag k mod bag count, so bag sizes differ by at most one.
            foreach (KeyValuePair<Gobo, Image> gobo in _loadedGobos)
            {
                workBags[currentBag].Add(gobo);
                if (++currentBag >= workBags.Count)
                    currentBag = 0;
            }

            // Every unordered pair of distinct bags, n(n-1)/2 in all, so 48 bags give 1128
            // combinations. A bag's own images are compared as well, because correlateGobos
            // compares within the joined pair.
            for (int i = 0; i < workBags.Count - 1; i++)
                for (int j = i + 1; j < workBags.Count; j++)
                    workCombinations.Add(Pair.Create(i, j));

            log.Debug("{0} Bag combinations need to be processed", workCombinations.Count);

            // The key is the task's state string, "Correlation Worker 01" and so on. It identifies
            // the worker in workInProgress and in the log.
            Action<object> worker = key =>
            {
                int work = 0;
                int wait = 0;
                if (key == null)
                {
                    log.Warn("Key is null in Workerthread.");
                    return;
                }
                try
                {
                    while (!status.Break)
                    {
                        Pair<int, int> currentProcess = null;
                        while (currentProcess == null)
                        {
                            lock (locker)
                            {
                                // Drops the worker's previous pair first, so its bags no longer
                                // block its own search or other workers' searches.
                                workInProgress.Remove(key);
                                if (workCombinations.Count == 0)
                                    return;

                                // wait goes up by one on each failed search and down by one after
                                // each claim. Once it reaches 3, this worker stops and leaves any
                                // remaining combinations to the others.
                                if (wait >= 3)
                                {
                                    log.Debug("{0} exiting, as there is not enough work left.", key);
                                    return;
                                }
                                // Collects the bags other workers currently hold. A combination
                                // touching any of them is skipped, so no two workers handle the
                                // same bag at once. For example, while one worker holds (0,1),
                                // another may take (2,3) but not (0,2).
                                HashSet<int> used = new HashSet<int>();
                                workInProgress.Values.ForEach(c =>
                                {
                                    used.Add(c.Left);
                                    used.Add(c.Right);
                                });
                                for (int i = 0; i < workCombinations.Count; i++)
                                {
                                    Pair<int, int> current = workCombinations[i];
                                    if (used.Contains(current.Left) || used.Contains(current.Right))
                                        continue;
                                    workInProgress[key] = currentProcess = current;
                                    workCombinations.RemoveAt(i);
                                    break;
                                }
                            }
                            if (currentProcess == null)
                            {
                                log.Debug("{0} waiting for work...", key);
                                wait++;
                                // Nothing could be claimed. Sleep a second outside the lock so
                                // other workers can finish and release bags, then retry.
                                Thread.Sleep(1000);
                                continue;
                            }
                            if (wait > 0)
                                wait--;
                        }

                        log.Debug("{0} processing Bag {1,2:D}-{2,2:D}", key, currentProcess.Left, currentProcess.Right);
                        IEnumerable<KeyValuePair<Gobo, Image>> gobos = workBags[currentProcess.Left].Concat(workBags[currentProcess.Right]);
                        correlateGobos(gobos, status);
                        work++;
                    }
                }
                finally
                {
                    // Runs on return, on Break and on an exception, so the worker's bags are
                    // always released for the others.
                    lock (locker)
                    {
                        workInProgress.Remove(key);
                    }
                    log.Debug("{0} finished with {1} Bags processed", key, work);
                }
            };

            Task[] threads = Enumerable.Range(1, status.Degree).Select((c) =>
            {
                // LongRunning, because each task loops until the work runs out or Break is set.
                Task t = new Task(worker, string.Format("Correlation Worker {0:D2}",  c), TaskCreationOptions.LongRunning);
                t.Start();
                return t;
            }).ToArray();

            log.Debug("Created {0} Workers for correlation of {1} Gobos", status.Degree, _loadedGobos.Count);
            // Blocks the caller until every worker has returned.
            Task.WaitAll(threads);
            threads.ForEach(t => t.Dispose());
        }

        /// <summary>
        /// Loops over the same sequence twice, so each image in the joined bags meets every image,
        /// itself included. Pairs the repository already reports are skipped. Break is checked
        /// before each comparison.
        /// </summary>
        private void correlateGobos(IEnumerable<KeyValuePair<Gobo, Image>> gobos, CorrelationStatus status)
        {
            bool Unsafe = HALSettings.CorrelateUnsafe;
            foreach (var b1 in gobos)
            {
                if (status.Break)
                    return;
                foreach (var b2 in gobos)
                {
                    if (status.Break)
                        return;
                    if (_repo.HasCorrelation(b2.Key, b1.Key))
                        continue;
                    try
                    {
                        // Sleep(0) gives up the rest of the time slice to other ready threads when
                        // the whole CPU should not be used.
                        if (!status.UseWholeCPU)
                            Thread.Sleep(0);
                        double diff = Unsafe ? correlateUnsafe(b1.Value, b2.Value) : correlate(b1.Value, b2.Value);
                        Interlocked.Add(ref status.Counter, 2);
                        // A diff of 0 scores 100, and a diff equal to MAX_VALUE scores 0. For
                        // example, a diff of a quarter of MAX_VALUE scores 75.
                        double value = (MAX_VALUE - diff) / MAX_VALUE * 100;
                        value = Math.Round(value, 2);
                        _repo.AddCorrelationBothWays(b2.Key, b1.Key, value);
                    }
                    catch (Exception ex)
                    {
                        // A failing pair is logged and skipped, and the loops carry on with the
                        // next image.
                        log.Error("Error while Correlating Gobo {0} and {1}: {2}", ex, b1.Key.Caption, b2.Key.Caption, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Colour with long channels, so squared differences and their sums are not limited to a
        /// byte. Each operator works channel by channel on its copy of the left operand.
        /// </summary>
        private struct FColor
        {
            public long R;
            public long G;
            public long B;

            public FColor(Color c)
            {
                R = c.R;
                G = c.G;
                B = c.B;
            }

            public static implicit operator FColor(Color c)
            {
                return new FColor(c);
            }

            public static explicit operator Color(FColor f)
            {
                // Each channel is cast to byte, keeping only its low 8 bits. This is used only to
                // draw debug pixels.
                return Color.FromArgb((byte)f.R, (byte)f.G, (byte)f.B);
            }

            public static FColor operator +(FColor Fc, FColor c)
            {
                Fc.R += c.R;
                Fc.G += c.G;
                Fc.B += c.B;
                return Fc;
            }

            public static FColor operator -(FColor Fc, FColor c)
            {
                Fc.R -= c.R;
                Fc.G -= c.G;
                Fc.B -= c.B;
                return Fc;
            }

            public static FColor operator *(FColor Fc, FColor c)
            {
                Fc.R *= c.R;
                Fc.G *= c.G;
                Fc.B *= c.B;
                return Fc;
            }

            public static FColor operator /(FColor Fc, FColor c)
            {
                Fc.R /= c.R;
                Fc.G /= c.G;
                Fc.B /= c.B;
                return Fc;
            }

            public double length()
            {
                // Euclidean length of the three channel sums, which is how ssd turns per-channel
                // totals into one number.
                return Math.Sqrt(R * R + G * G + B * B);
            }
        }

        /// <summary>
        /// Sums squared channel differences over b1's area, reading pixels one at a time with
        /// GetPixel.
        /// </summary>
        private double ssd(Bitmap b1, Bitmap b2, Bitmap debugBitmap = null, int xOff = 0, int yOff = 0)
        {
            FColor sum = new FColor(Color.Black);
            for (int y = 0; y < b1.Height; y++)
                for (int x = 0; x < b1.Width; x++)
                {
                    FColor img1 = new FColor(b1.GetPixel(x, y));
                    FColor img2 = new FColor(b2.GetPixel(x, y));
                    FColor tmp = (img1 - img2) * (img1 - img2);
                    sum += tmp;

                    if (debugBitmap != null)
                    {
                        try
                        {
                            // Draws the squared difference as a 32-pixel-spaced tile at grid cell
                            // (xOff, yOff). Pixels that fall outside debugBitmap are ignored.
                            debugBitmap.SetPixel(x + xOff * 32, y + yOff * 32, (Color)tmp);
                        }
                        catch (ArgumentOutOfRangeException)
                        {

                        }
                    }
                }
            return sum.length();
        }

        /// <summary>
        /// Same sum as the GetPixel version, but it reads raw memory from two bitmaps locked as
        /// Format32bppArgb. In that layout each pixel is four bytes in the order B, G, R, A.
        /// </summary>
        private unsafe double ssd(BitmapData bmd1, BitmapData bmd2)
        {
            FColor sum = new FColor(Color.Black);
            int nOffset = bmd1.Stride;
            IntPtr Scan0_1 = bmd1.Scan0;
            IntPtr Scan0_2 = bmd2.Scan0;

            byte* p1 = (byte*)(void*)Scan0_1;
            byte* p2 = (byte*)(void*)Scan0_2;
            int nPixelSize = 4;
            int nWidth = bmd1.Width;
            int nHeight = bmd1.Height;


            // Bytes left over at the end of each row beyond the pixel data. Both bitmaps have the
            // same size and format, so bmd1's padding is used for both pointers.
            int nPaddingOffset = nOffset - (bmd1.Width * nPixelSize);
            FColor img1, img2;

            for (int y = 0; y < nHeight; ++y)
            {
                for (int x = 0; x < nWidth; ++x)
                {
                    img1.R = p1[2];
                    img1.G = p1[1];
                    img1.B = p1[0];

                    img2.R = p2[2];
                    img2.G = p2[1];
                    img2.B = p2[0];

                    sum += (img1 - img2) * (img1 - img2);


                    p1 += nPixelSize;
                    p2 += nPixelSize;
                }
                p1 += nPaddingOffset;
                p2 += nPaddingOffset;
            }
            return sum.length();
        }

        /// <summary>
        /// Renders b2 scaled and rotated about its centre into target, compares each render with
        /// b1, and returns the smallest difference found.
        /// </summary>
        public double correlate(Image b1, Image b2, Bitmap debugBitmap = null)
        {
            double minDiff = double.MaxValue;
            using (Bitmap target = new Bitmap(b2.Width, b2.Height))
            using (Bitmap small = new Bitmap(b1))
            using (Bitmap large = new Bitmap(b2))
            using (Graphics graphics = Graphics.FromImage(target))
            {
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                graphics.PixelOffsetMode = PixelOffsetMode.None;
                graphics.SmoothingMode = SmoothingMode.HighSpeed;
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.CompositingMode = CompositingMode.SourceOver;

                int offset = 0;
                for (int scale = -20; scale <= 20; scale += ScaleDelta)
                {
                    // s runs from 0.80 to 1.20.
                    float s = 1f + scale / 100f;
                    for (int angle = 0; angle < 360; angle += RotationDelta)
                    {
                        graphics.ResetTransform();
                        // Clearing to black means corners left uncovered by rotating or shrinking
                        // count as black in the comparison.
                        graphics.Clear(Color.Black);
                        // Moves the origin to the centre, then scales, then rotates. Drawing at
                        // minus half the size therefore centres the image and turns it around its
                        // middle.
                        graphics.TranslateTransform(large.Width / 2, large.Height / 2);
                        graphics.ScaleTransform(s, s);
                        graphics.RotateTransform(angle);
                        graphics.DrawImage(large, -(large.Width / 2), -(large.Height / 2));

                        // Debug tiles are laid out 17 per row.
                        minDiff = Math.Min(minDiff, ssd(small, target, debugBitmap, offset % 17, offset / 17));
                        offset++;
                    }
                }
            }
            return minDiff;
        }

        public double correlateUnsafe(Image b1, Image b2)
        {
            double minDiff = double.MaxValue;
            using (Bitmap target = new Bitmap(b2.Width, b2.Height))
            using (Bitmap small = new Bitmap(b1))
            using (Bitmap large = new Bitmap(b2))
            {

                // small stays locked for the whole loop, because only target changes between
                // renders.
                var smallData = small.LockBits(new Rectangle(0, 0, b1.Width, b1.Height),
     ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                using (Graphics graphics = Graphics.FromImage(target))
                {
                    graphics.CompositingQuality = CompositingQuality.HighSpeed;
                    graphics.PixelOffsetMode = PixelOffsetMode.None;
                    graphics.SmoothingMode = SmoothingMode.HighSpeed;
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.CompositingMode = CompositingMode.SourceOver;

                    for (int scale = -20; scale <= 20; scale += ScaleDelta)
                    {
                        float s = 1f + scale / 100f;
                        for (int angle = 0; angle < 360; angle += RotationDelta)
                        {
                            graphics.ResetTransform();
                            graphics.Clear(Color.Black);
                            graphics.TranslateTransform(large.Width / 2, large.Height / 2);
                            graphics.ScaleTransform(s, s);
                            graphics.RotateTransform(angle);
                            graphics.DrawImage(large, -(large.Width / 2), -(large.Height / 2));
                            // Flushes pending drawing before target's bits are locked and read.
                            graphics.Flush();
                            // target is locked after each render and unlocked after reading, so
                            // Graphics can draw into it again on the next pass.
                            var targetData = target.LockBits(new Rectangle(0, 0, b2.Width, b2.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);


                            minDiff = Math.Min(minDiff, ssd(smallData, targetData));
                            target.UnlockBits(targetData);

                        }
                    }
                }
                small.UnlockBits(smallData);
            }
            return minDiff;
        }
    }
}
