/*
 * Holds one macro board profile: a Width by Height grid of buttons, each with a pressed state and
 * a foreground image, plus an optional background that is scaled and cut into one tile per button.
 * setBackgroundBuffer builds each button's shown image from its tile and its foreground. It then
 * reports the result both as a .NET event and as a Lumos message, which works because the profile
 * registers itself as a message producer. SetButtonImage, ClearButton and SetBackgroundImage all
 * lead into that step, and GetButtonImage reads its result. Saving keeps only ID, Name, Number and
 * the grid size, so images and pressed states start empty after loading.
 */
using log4net;
using LumosLIB.GUI.Windows.PropertyGrid;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using OpenMacroBoard.SDK;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.src.Kernel.Input.v2.GeneralInput;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Math = System.Math;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    public class MacroBoardProfile : LumosRemoteObject, IMacroBoardProfile, IMessageProducer, ILookupable, ILumosSaveable
    {
        /// <summary>
        /// Each change raises both a typed event here and the matching Lumos message event below,
        /// carrying the same coordinates and value.
        /// </summary>
        public event EventHandler<ProfileButtonPressedEventArgs> PressedChanged;
        public event EventHandler<ProfileButtonImageEventArgs> ImageChanged;
        public event EventHandler<ProfileBackgroundImageEventArgs> BackgroundImageChanged;

        public event LumosMessageEvent OnPressedChanged;
        public event LumosMessageEvent OnImageChanged;
        public event LumosMessageEvent OnBackgroundImageChanged;

        public string ID { get; private set; }

        private uint number;
        public uint Number
        {
            get => number; set
            {
                // Setting the current value returns early, so no PropertyChanged is raised and
                // Dirty is left as it was.
                if (Equals(number, value))
                    return;
                this.number = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number), value));
                // Dirty is cleared by saveToManagedTree only when context.ResetDirty is set, and
                // at the end of loadFromManagedTree.
                Dirty = true;
            }
        }

        private string name;
        public string Name
        {
            get => name; set
            {
                // string.Equals also handles null, so assigning null over null raises nothing.
                if (string.Equals(name, value))
                    return;
                this.name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name), value));
                Dirty = true;
            }
        }

        /// <summary>
        /// Width and Height size every grid array: x runs over 0 to Width-1 and y over 0 to
        /// Height-1.
        /// </summary>
        public uint Width { get; private set; }
        public uint Height { get; private set; }


        private bool[,] pressed;
        /// <summary>
        /// The array itself is returned, so writing into it changes state without raising
        /// PressedChanged.
        /// </summary>
        public bool[,] Pressed => pressed;

        [System.Xml.Serialization.XmlIgnore]
        private SerializableBitmap[,] foreImages;
        [System.Xml.Serialization.XmlIgnore]
        private SerializableBitmap[,] backgroundImageBuffer;
        [System.Xml.Serialization.XmlIgnore]
        private SerializableBitmap[,] backgroundTiles;

        private SerializableBitmap backgroundImage;
        public SerializableBitmap BackgroundImage => backgroundImage;

        /// <summary>
        /// Only for deserialize
        /// </summary>
        internal MacroBoardProfile()
        {
        }

        /// <summary>
        /// The arrays are allocated here, and later in loadFromManagedTree; any button call before
        /// then fails on an unallocated array.
        /// </summary>
        public MacroBoardProfile(string id, string name, uint width, uint height) : this()
        {
            this.ID = id;
            this.Name = name;
            this.Width = width;
            this.Height = height;
            pressed = new bool[width, height];
            foreImages = new SerializableBitmap[width, height];
            backgroundTiles = new SerializableBitmap[width, height];
            backgroundImageBuffer = new SerializableBitmap[width, height];
            // Registering makes the On* message events reach the message manager, and DisposeHook
            // undoes the registration.
            MessageManager.getInstance().registerMessageProducer(this);
        }

        protected override void DisposeHook(bool disposing)
        {
            MessageManager.getInstance().deregisterMessageProducer(this);
            base.DisposeHook(disposing);
        }

        public void SetButtonPressed(uint x, uint y, bool pressed)
        {
            // No equality check: every call raises both events, even when the state is unchanged.
            // Coordinates outside the grid throw.
            this.pressed[x, y] = pressed;
            PressedChanged?.Invoke(this, new ProfileButtonPressedEventArgs(this, x, y, pressed));
            OnPressedChanged?.Invoke(new MacroBoardProfileValueChangedMessage(this.ID, nameof(this.Pressed), x, y, pressed));
        }

        public void SetButtonImage(uint x, uint y, SerializableBitmap image)
        {
            // Setting the same image again returns without rebuilding the button or raising
            // events.
            if (foreImages[x, y] == image)
                return;
            foreImages[x, y] = image;
            setBackgroundBuffer(x, y);
        }

        public void SetBackgroundImage(SerializableBitmap image)
        {
            if (backgroundImage == image)
                return;

            backgroundImage = image;
            // Tiles are rebuilt first because setBackgroundBuffer reads them. Every button is then
            // rebuilt, so a 5 by 3 board raises 15 ImageChanged events before the single
            // BackgroundImageChanged.
            creteBackgroundTiles();
            for (uint y = 0; y < Height; ++y)
            {
                for (uint x = 0; x < Width; ++x)
                    setBackgroundBuffer(x, y);
            }
            BackgroundImageChanged?.Invoke(this, new ProfileBackgroundImageEventArgs(this, image));
            // The message is not tied to one button, so it uses the name Background and the
            // coordinates 0,0.
            OnBackgroundImageChanged?.Invoke(new MacroBoardProfileValueChangedMessage(this.ID, "Background", 0, 0, image));
        }

        private void creteBackgroundTiles()
        {
            // With no background image a fresh object is locked, so the null branch below clears
            // the tiles.
            lock (backgroundImage ?? new object())
            {
                lock (backgroundTiles)
                {
                    // The fresh array drops the old tiles, so with a null background every tile
                    // stays null and buttons show only their foreground.
                    backgroundTiles = new SerializableBitmap[Width, Height];
                    if (backgroundImage != null)
                    {
                        // The canvas gives each button 96 pixels per side: a 5 by 3 board yields
                        // 480 by 288.
                        var _tmp = ResizeToFullStreamDeckImage(backgroundImage.Bitmap, new Size((int)Width * 96, (int)Height * 96));
                        for (uint y = 0; y < Height; y++)
                        {
                            for (uint x = 0; x < Width; x++)
                            {
                                // Tile (2,1) on that 480 by 288 canvas starts at x = 480*(2/5) =
                                // 192 and y = 288*(1/3) = 96, with a size of 96 by 96.
                                float _x = _tmp.Width * (x / (float)Width);
                                float _y = _tmp.Height * (y / (float)Height);
                                float _w = _tmp.Width / (float)Width;
                                float _h = _tmp.Height / (float)Height;
                                backgroundTiles[x, y] = SubBitmap(_tmp, new RectangleF(_x, _y, _w, _h));
                            }
                        }
                        // Each tile is drawn into its own bitmap, so the canvas can be disposed
                        // once the loop ends.
                        _tmp.Dispose();
                    }
                }
            }
        }

        private static Bitmap ResizeToFullStreamDeckImage(Bitmap b, Size newSize)
        {

            var newBitmap = new Bitmap(newSize.Width, newSize.Height, PixelFormat.Format24bppRgb);

            // The larger of the two ratios makes the image cover the canvas, with any overflow
            // cropped evenly at the edges. A 200 by 100 image on 480 by 288 gives ratios 2.4 and
            // 2.88. It is scaled by 2.88 to 576 by 288 and drawn at x = -48, cutting 48 pixels
            // from each side.
            double ratio = Math.Max((double)newSize.Width / b.Width, (double)newSize.Height / b.Height);
            using (var g = Graphics.FromImage(newBitmap))
            {
                g.InterpolationMode = InterpolationMode.High;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var scaleWidth = (int)(b.Width * ratio);
                var scaleHeight = (int)(b.Height * ratio);

                // The black fill shows only where integer truncation of the scaled size leaves a
                // gap.
                g.FillRectangle(System.Drawing.Brushes.Black, new RectangleF(0, 0, newSize.Width, newSize.Height));
                g.DrawImage(
                    b,
                    new Rectangle(
                        (newSize.Width - scaleWidth) / 2,
                        (newSize.Height - scaleHeight) / 2,
                        scaleWidth,
                        scaleHeight));
            }
            return newBitmap;
        }

        private void setBackgroundBuffer(uint x, uint y)
        {
            // The null-conditional operators give null when an array, a tile or its Bitmap is
            // missing.
            var background = (backgroundTiles?[x, y]?.Bitmap);
            var fore = (foreImages?[x, y]?.Bitmap);
            // Without a tile, the button shows its foreground, or a new 1 by 1 bitmap if there is
            // none. Without a foreground it shows the tile, and with both the two are merged.
            if (background == null)
                backgroundImageBuffer[x, y] = fore ?? new Bitmap(1, 1);
            else if (fore == null)
                backgroundImageBuffer[x, y] = background ?? new Bitmap(1, 1);
            else
                backgroundImageBuffer[x, y] = MergedBitmaps(fore, background);
            // Both notifications carry the composed image, not the raw foreground.
            ImageChanged?.Invoke(this, new ProfileButtonImageEventArgs(this, x, y, backgroundImageBuffer[x, y]));
            OnImageChanged?.Invoke(new MacroBoardProfileValueChangedMessage(this.ID, "Image", x, y, backgroundImageBuffer[x, y]));
        }

        public void ClearButton(uint x, uint y)
        {
            // A 1 by 1 bitmap is stored rather than null. When a tile exists, MergedBitmaps treats
            // it as a solid fill of its single pixel drawn over that tile.
            foreImages[x, y] = new Bitmap(1, 1);
            setBackgroundBuffer(x, y);
        }


        /// <summary>
        /// Merges two bitmaps into one
        /// </summary>
        /// <param name="fore">The bitmap drawn on top</param>
        /// <param name="back">The bitmap drawn below</param>
        /// <returns>The merged bitmap</returns>
        private Bitmap MergedBitmaps(Bitmap fore, Bitmap back)
        {
            // The canvas takes the larger size on each side, and both images are stretched to fill
            // it. For example, a 96 by 96 tile with a 72 by 72 foreground gives 96 by 96, with the
            // foreground enlarged.
            Bitmap imgPart = new Bitmap(Math.Max(fore.Width, back.Width), Math.Max(fore.Height, back.Height), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(imgPart))
            {
                // A 1 by 1 image counts as a solid color: Clear fills the whole canvas with that
                // pixel. This is how color values from the input sinks become full button fills.
                if (back.Size.Width == 1 && back.Height == 1)
                    g.Clear(back.GetPixel(0, 0));
                else
                    g.DrawImage(back, new Rectangle(Point.Empty, imgPart.Size));
                // The foreground is drawn second, so it lies on top. A 1 by 1 foreground clears
                // over the background completely.
                if (fore.Size.Width == 1 && fore.Height == 1)
                    g.Clear(fore.GetPixel(0, 0));
                else
                    g.DrawImage(fore, new Rectangle(Point.Empty, imgPart.Size));
            }
            return imgPart;
        }


        /// <summary>
        /// Cuts of a RectangleF of a Bitmap
        /// </summary>
        private static Bitmap SubBitmap(Bitmap originalBitmap, RectangleF subRect)
        {
            //create a new Bitmap the size of the sub image
            Bitmap subImage = new Bitmap(Math.Max(1, (int)subRect.Width), Math.Max(1, (int)subRect.Height), PixelFormat.Format24bppRgb);
            // When both sides truncate to 1 pixel or less, the whole source is returned as a copy
            // instead of a cut.
            if (subImage.Width == 1 && subImage.Height == 1)
                return (Bitmap)originalBitmap.Clone();
            //draw the sub image
            using (Graphics g = Graphics.FromImage(subImage))
            {
                // subRect is read in source pixel units and drawn at the origin of the new bitmap
                // at its truncated size.
                g.DrawImage(originalBitmap, new Rectangle(0, 0, (int)subRect.Width, (int)subRect.Height), subRect, GraphicsUnit.Pixel);
            }
            return subImage;
        }

        public event PropertyChangedEvent PropertyChanged;
        public event EventHandler Disposed;

        public string FQN => "/Profile/" + ID;

        public bool Dirty { get; private set; }

        /// <summary>
        /// Only these five values are written. Pressed states, button images and the background are
        /// not saved.
        /// </summary>
        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {

            item.setValue("Name", Name);
            item.setValue(nameof(ID), ID);
            item.setValue(nameof(Number), Number);
            item.setValue(nameof(Width), Width);
            item.setValue(nameof(Height), Height);

            if (context.ResetDirty)
                Dirty = false;
        }

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // All five keys are checked before any is assigned, so a missing key throws
            // ItemLoadException and leaves the profile unchanged.
            if (!item.hasValue<string>("Name"))
                throw ItemLoadException.UnableToLoad("Name", nameof(MacroBoardProfile));

            if (!item.hasValue<string>(nameof(ID)))
                throw ItemLoadException.UnableToLoad(nameof(ID), nameof(MacroBoardProfile));

            if (!item.hasValue<uint>(nameof(Number)))
                throw ItemLoadException.UnableToLoad(nameof(Number), nameof(MacroBoardProfile));

            if (!item.hasValue<uint>(nameof(Width)))
                throw ItemLoadException.UnableToLoad(nameof(Width), nameof(MacroBoardProfile));

            if (!item.hasValue<uint>(nameof(Height)))
                throw ItemLoadException.UnableToLoad(nameof(Height), nameof(MacroBoardProfile));

            this.ID = item.getValue<string>(nameof(ID));
            // The Name and Number setters raise PropertyChanged and set Dirty. The assignment
            // below clears Dirty again, so a fresh load counts as saved.
            this.Name = item.getValue<string>(nameof(Name));
            this.Number = item.getValue<uint>(nameof(Number));

            this.Width = item.getValue<uint>(nameof(Width));
            this.Height = item.getValue<uint>(nameof(Height));

            this.Dirty = false;
            // The arrays are reallocated at the loaded size, which discards any earlier images and
            // pressed states. After that, the profile registers as a message producer, just as the
            // constructor does.
            pressed = new bool[Width, Height];
            foreImages = new SerializableBitmap[Width, Height];
            backgroundTiles = new SerializableBitmap[Width, Height];
            backgroundImageBuffer = new SerializableBitmap[Width, Height];
            MessageManager.getInstance().registerMessageProducer(this);
        }

        public SerializableBitmap GetButtonImage(uint x, uint y)
        {
            // Returns null before the arrays exist, for example after the deserialization
            // constructor. It also returns null for a button that has not been composed yet.
            return backgroundImageBuffer?[x, y];
        }

        /// <summary>
        /// The producer ID uses the prefix MacroBoardProfil/, which differs from the /Profile/
        /// prefix of FQN.
        /// </summary>
        public string ProducerID => $"MacroBoardProfil/{ID}";
    }
}
