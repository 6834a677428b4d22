/*
 * Renders a project image resource into the effect's output matrix, recomputing scroll, scale and
 * rotation for each frame from fanned numeric values and passing the pixel work to
 * BitmapTransformationManager. Parameters are set and read by name. Setting the Bitmap name loads
 * the image bytes from ResourceManager, decodes them and stores a copy. Construction goes from the
 * public parameterless constructor to the file-name constructor, which first installs a 1x1
 * placeholder and then tries the load. processMatrix treats a 1x1 bitmap as not yet loaded and
 * retries the load while a name is set, so a clone or a failed load can recover later.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Filter.BitmapTransform;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Drawing;
using Lumos.GUI.UICustomization;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class MxBitmap
        : AbstractMxEffect
    {
        /// <summary>
        /// One logger is shared by all instances; the Log override hands it to the base class.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxBitmap));

        private const double MaxStrobeSpeed = 10d;

        private List<string> _fileCollection;

        /// <summary>
        /// Parameter names are matched against these strings in setParameterInternal and
        /// getParameterInternal, and the same strings are offered in ParametersInternal, so
        /// changing one changes the name callers must use.
        /// </summary>
        public const string BITMAP = "Bitmap";
        public const string LAYOUTMODE = "LayoutMode";
        public const string LAYOUTMODE_STRETCH = "Stretch";
        public const string LAYOUTMODE_ADJUST = "Adjust";
        public const string LAYOUTMODE_FILL = "Fill";
        public const string LAYOUTMODE_NORMAL = "Normal";

        public const string SCROLL_X = "Scroll X";
        public const string SCROLL_Y = "Scroll Y";
        public const string SCALE_X = "Scale X";
        public const string SCALE_Y = "Scale Y";

        public const string PERCENT = "%";

        public const string ROTATION = "Rotation";
        public const string DEGREACE = "°";

        public const string FILTERMode = "FilterMode";
        public const string FILTERMODE_DEFAULT = "Linear";

        public const string WRAPMODE = "WrapMode";
        public const string WRAPMODE_DEFAULT = "Wrap";

        [UpdateParameter(true, false)]
        public string StrobeMode { get; set; }

        [UpdateParameter(true, false)]
        public bool AllTogether { get; set; }

        /// <summary>
        /// Replaces the base class bound on Speed with 3.
        /// </summary>
        protected override double SpeedUpperBound { get { return 3; } }
        
        /// <summary>
        /// Starts as a 1x1 placeholder, and that size is the marker processMatrix checks before
        /// reloading from BitmapFileName.
        /// </summary>
        [UpdateParameter(true, false)]
        public Bitmap Bitmap { get; set; }

        [UpdateParameter(true, false)]
        public string BitmapFileName { get; set; }

        [UpdateParameter(true, false)]
        public string LayoutMode { get; set; }



        /// <summary>
        /// Each of these object-typed values holds a plain double or a NumericFannedValue. Any
        /// other type makes getValueFromNummericFannedValue throw InvalidCastException during
        /// processing, not when the value is set.
        /// </summary>
        [UpdateParameter(true, false)]
        public object Scroll_X { get; set; }
        private double scroll_X { get; set; }

        [UpdateParameter(true, false)]
        public object Scroll_Y { get; set; }
        private double scroll_Y { get; set; }

        [UpdateParameter(true, false)]
        public object Scale_X { get; set; }
        private double scale_X { get; set; }

        [UpdateParameter(true, false)]
        public object Scale_Y { get; set; }
        private double scale_Y { get; set; }

        [UpdateParameter(true, false)]
        public object Rotation { get; set; }
        private double rotation { get; set; }

        [UpdateParameter(true, false)]
        public string FilterMode { get; set; }

        [UpdateParameter(true, false)]
        public string WrapMode { get; set; }
        

        /// <summary>
        /// Goes through the Bitmap constructor with a 1x1 bitmap so that Bitmap is never null, then
        /// loads the named image. Load failures are logged and not rethrown, which leaves the
        /// placeholder in place.
        /// </summary>
        private MxBitmap(string BitmapFileName, string LayoutMode, 
                            string FilterMode, string WrapMode,            
                            object Scroll_X, object Scroll_Y,
                            object Scale_X, object Scale_Y,
                            object Rotation, object Speed)
            :this(new Bitmap(1, 1), LayoutMode, FilterMode, WrapMode, 
                    Scroll_X, Scroll_Y, Scale_X, Scale_Y, Rotation, Speed)        
        {
            this.BitmapFileName = BitmapFileName;
            if (!string.IsNullOrEmpty(this.BitmapFileName))
            {
                try
                {
                    setBitmapFromRescource();
                }
                catch (Exception exp)
                {
                    log.Error(ExceptionString("Error at Initialise private", "String BitmapFileName = " + BitmapFileName), exp);
                }
            }
        }

        /// <summary>
        /// Stops each warning in setBitmapFromRescource after ten repeats. A byte is enough because
        /// it never counts past ten.
        /// </summary>
        private byte _bitmapWarnCounter=0;


        /// <summary>
        /// Stores the raw parameter objects as given. A failure here is logged and not rethrown, so
        /// the instance can end up partly initialised.
        /// </summary>
        protected MxBitmap(Bitmap Bitmap, string LayoutMode, 
                            string FilterMode, string WrapMode, 
                            object Scroll_X, object Scroll_Y,
                            object Scale_X, object Scale_Y,
                            object Rotation, object Speed)
            :base(Speed, null)
        {
            try
            {
                this.Scroll_X = Scroll_X;
                this.Scroll_Y = Scroll_Y;
                this.Scale_X = Scale_X;
                this.Scale_Y = Scale_Y;
                this.Rotation = Rotation;

                scroll_X = 0;
                scroll_Y = 0;
                scale_X = 0;
                scale_Y = 0;
                rotation = 0;

                this.Bitmap = Bitmap;
                this.LayoutMode = LayoutMode;

                this.FilterMode = FilterMode;
                this.WrapMode = WrapMode;
            }
            catch (Exception exp)
            {
               log.Error(ExceptionString("Error at Initialise private", "String BitmapFileName = " + BitmapFileName), exp);
            }
        }

        /// <summary>
        /// The defaults are no file, Normal layout, Linear filtering, Wrap mode, scroll 0, scale
        /// 100 on both axes, rotation 0 and speed 1. The empty name means no load is attempted.
        /// </summary>
        public MxBitmap()
            : this("",LAYOUTMODE_NORMAL, FILTERMODE_DEFAULT, WRAPMODE_DEFAULT, 0d, 0d, 100d, 100d, 0d, 1d)
        {
            
        }

        public override string Name
        {
            get
            {
                return BITMAP;
            }
        }

        /// <summary>
        /// The order of this array is the order the layout choices are offered in
        /// ParametersInternal.
        /// </summary>
        public static string[] LAYOUTMODEARRAY = {LAYOUTMODE_NORMAL, LAYOUTMODE_ADJUST, LAYOUTMODE_STRETCH, LAYOUTMODE_FILL};

        public sealed override EProcessingRequirements KernelRequirements
        {
            get
            {
                // Adds the BitmapTransformation flag to whatever the base class requires. The
                // property is sealed, so subclasses cannot drop the flag.
                return base.KernelRequirements| EProcessingRequirements.BitmapTransformation;
            }
        }

        #region exceptionstring

        /// <summary>
        /// Builds a log message that starts with "Effect: " and Name, with the caption appended
        /// directly after it and each extra argument on its own line. Every caller passes strings
        /// built by concatenation, so no argument is null.
        /// </summary>
        private string ExceptionString(string caption, params object[] ojb)
        {
            StringBuilder sb = new StringBuilder("Effect: " + Name);
            sb.AppendLine(caption);
            for (int i = 0; i < ojb.Length; i++)
            {
                sb.AppendLine(ojb[i].ToString());
            }
            return sb.ToString();
        }

        #endregion //exceptionstring

        #region clone

        /// <summary>
        /// Passes string.Empty so the private constructor skips loading, then sets the name
        /// directly. The clone therefore starts with its own 1x1 placeholder and loads its own
        /// bitmap on its first processMatrix. It never shares a Bitmap object with the source,
        /// which matters because a reload disposes the previous bitmap.
        /// </summary>
        protected override AbstractMxEffect cloneAbstractMxEffect()
        {
            MxBitmap  ret = new MxBitmap(string.Empty, LayoutMode, 
                                            FilterMode, WrapMode, 
                                            Scroll_X, Scroll_Y, 
                                            Scale_X, Scale_Y, 
                                            Rotation, Speed);
            ret.BitmapFileName = BitmapFileName;
            return ret;
        }
        #endregion

        #region logger


        protected override ILumosLog Log
        {
            get
            {
                return log;
            }
        }
        #endregion
        
        /// <summary>
        /// Returns the value of a fanned number at a given time. The input must be a double or a
        /// NumericFannedValue, and the multiplier argument plays no part in the result.
        /// </summary>
        private double getValueFromNummericFannedValue(object input, double multiplikator, long time)
        {
            if(!(input is NumericFannedValue||input is double))
                throw new InvalidCastException();

            // Gives the fraction of the current cycle in [0,1). The cycle length in ms is 1000
            // divided by Speed in Hz. For example, at 1 Hz and time 2250 ms: 2250/1000 = 2.25, and
            // 2.25 % 1 = 0.25.
            double cyclePart = (time / (1000 / FannedValueManager.ToDouble(Speed, "Hz")) % 1);
           
            NumericFannedValue nfv = input is double? NumericFannedValue.FromDouble((double)input) : (NumericFannedValue)input;

            double Hb = nfv.HB;
            double lb = nfv.LB;
            // "<" falls from HB to LB over the cycle and ">" rises from LB to HB. "><" rises
            // during the first half and falls during the second. "<>" does the opposite.
            switch (nfv.Operator)
            {
                case "<": return Hb - (Hb - lb) * cyclePart;
                case ">": return lb + (Hb - lb) * cyclePart;
                // For example, with HB 100, LB 0 and cyclePart 0.75, the second branch gives
                // (0.75-0.5)*2 = 0.5, so the result is 100 - 100*0.5 = 50.
                case "><":
                    if(cyclePart<=0.5)
                    {
                        cyclePart *= 2;
                        return lb + (Hb - lb) * cyclePart;
                    }else
                    {
                        cyclePart -= 0.5;
                        cyclePart *= 2;
                        return Hb - (Hb - lb) * cyclePart;
                    }
                case "<>":
                    if (cyclePart <= 0.5)
                    {
                        cyclePart *= 2;
                        return Hb - (Hb - lb) * cyclePart;
                    }
                    else
                    {
                        cyclePart -= 0.5;
                        cyclePart *= 2;
                        return lb + (Hb - lb) * cyclePart;
                    }
                // Any other operator, including the one a plain double converts to, yields the
                // first stored value without animation.
                default: return nfv.Values[0];
            }
        }
        
        protected override bool processMatrix(Matrix input, out Matrix output, long time)
        {
            // Set first so that a failed transformation hands the caller null along with false.
            output = null;

            // A 1x1 bitmap means the image has not been loaded yet, for example in a clone or
            // after a failed load. The load is retried on each call while a name is set. A real
            // 1x1 image also triggers this reload every time.
            if(Bitmap.Width==1&&Bitmap.Height==1){
                if (!string.IsNullOrEmpty(BitmapFileName))
                {
                    setBitmapFromRescource();
                }             
            }

            float scaleX = (float)(getValueFromNummericFannedValue(Scale_X, 1, time));
            float scaleY = (float)(getValueFromNummericFannedValue(Scale_Y, 1, time));
            // Scroll is given in degrees from 0 to 360, and dividing by 360 turns it into a
            // fraction of a full turn: 90 becomes 0.25.
            float scrollX = (float)(getValueFromNummericFannedValue(Scroll_X,1, time) / 360);
            float scrollY = (float)(getValueFromNummericFannedValue(Scroll_Y,1, time) / 360);
            // Converts degrees to radians: 90 becomes 90/360*2*PI, which is PI/2. Scale values
            // pass through unchanged, still in percent.
            float rotX = (float)(getValueFromNummericFannedValue(Rotation,1, time) / 360 * 2 * Math.PI);

            BitmapTransformationManager btm = BitmapTransformationManager.getInstance();

            Bitmap bmp = Bitmap;            
            Matrix transformedMatrix;            
            // The size of the output follows the input matrix: Columns gives the width and Rows
            // gives the height.
            int width = input.Columns, height = input.Rows;
            
            
            bool ret = btm.TransformBitmap(bmp, out transformedMatrix, width, height, scrollX, scrollY, 
                                            scaleX, scaleY, rotX, LayoutMode, FilterMode, WrapMode);

            if(ret)
                output = transformedMatrix;

            return ret;
        }
        
        /// <summary>
        /// Refreshes the list of image names first, so the Bitmap choices match the project's
        /// current image resources. If building the list fails, the error is logged and only the
        /// base parameters are returned.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                RefreshImageContent();
                IEnumerable<AttachableParameter> b;
                try
                {
                    List <AttachableParameter> list= new List<AttachableParameter>();
                    list.Add(new AttachableParameter(BITMAP, null, typeof(string), _fileCollection.ToArray()));
                    list.Add(new AttachableParameter(LAYOUTMODE, null, typeof(string),LAYOUTMODEARRAY));
                    list.Add(new AttachableParameter(FILTERMode, null, typeof(string),BitmapTransformationManager.Filters));
                    list.Add(new AttachableParameter(WRAPMODE, null, typeof(string),BitmapTransformationManager.WrapModes));
                    // Scroll and rotation are limited to 0 to 360 degrees. Scale is limited to 0.1
                    // to 1000 percent, so it never reaches zero.
                    list.Add(new AttachableParameter(SCROLL_X, DEGREACE, typeof(NumericFannedValue)){LowerBound = 0d, UpperBound = 360d, ValueType = EUiValueType.Angle});
                    list.Add(new AttachableParameter(SCROLL_Y, DEGREACE, typeof(NumericFannedValue)){LowerBound = 0d, UpperBound = 360d, ValueType = EUiValueType.Angle});
                    list.Add(new AttachableParameter(SCALE_X, PERCENT, typeof(NumericFannedValue)){LowerBound = 0.1d, UpperBound = 1000d, ValueType = EUiValueType.Percent});
                    list.Add(new AttachableParameter(SCALE_Y, PERCENT, typeof(NumericFannedValue)){LowerBound = 0.1d, UpperBound = 1000d, ValueType = EUiValueType.Percent});
                    list.Add(new AttachableParameter(ROTATION, DEGREACE, typeof(NumericFannedValue)){LowerBound=0d, UpperBound = 360d, ValueType=EUiValueType.Angle});


                    b = list;
                    return base.ParametersInternal.Concat(b);
                }catch(Exception exp)
                {
                    log.Error(ExceptionString("Error at \"protected override IEnumerable<AttachableParameter> ParametersInternal\""), exp);
                }
                return base.ParametersInternal;
            }
        }

        /// <summary>
        /// Names are matched ignoring case. The four text parameters accept only string values, and
        /// any other value falls through to the base class. The numeric parameters store any object
        /// as it is. Choosing a Bitmap loads it at once, and if that load throws, the error is
        /// logged and the call still falls through to the base class.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            try
            {
                if (name.EqualsIgnoreCase(BITMAP) && value is string)
                {
                    BitmapFileName = (string) value;
                    setBitmapFromRescource();
                    return true;
                }
                if (name.EqualsIgnoreCase(LAYOUTMODE) && value is string)
                {
                    LayoutMode = (string)value;
                    return true;
                }
                if (name.EqualsIgnoreCase(FILTERMode) && value is string)
                {
                    FilterMode = (string)value;
                    return true;
                }
                if (name.EqualsIgnoreCase(WRAPMODE) && value is string)
                {
                    WrapMode = (string)value;
                    return true;
                }
                if (name.EqualsIgnoreCase(SCROLL_X))
                {
                    Scroll_X = value;
                    return true;
                }
                if (name.EqualsIgnoreCase(SCROLL_Y))
                {
                    Scroll_Y = value;
                    return true;
                }
                if (name.EqualsIgnoreCase(SCALE_X))
                {
                    Scale_X = value;
                    return true;
                }
                if (name.EqualsIgnoreCase(SCALE_Y))
                {
                    Scale_Y = value;
                    return true;
                }
                if (name.EqualsIgnoreCase(ROTATION))
                {
                    Rotation = value;
                    return true;
                }
            }catch(Exception exp)
            {
                log.Error(ExceptionString("Error at \"protected override bool setParameterInternal(string name, object value)\"", "string name = " + name, "object value = " + value), exp);
            }
            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Names are matched with exact, case-sensitive Equals, so only the constant spellings are
        /// answered here. Any other spelling goes to the base class.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            try
            {
                if (name.Equals(BITMAP))
                {
                    return BitmapFileName;
                }
                if (name.Equals(LAYOUTMODE))
                {
                    return LayoutMode;
                }
                if (name.Equals(FILTERMode))
                {
                    return FilterMode;
                }
                if (name.Equals(WRAPMODE))
                {
                    return WrapMode;
                }
                if (name.Equals(SCROLL_X))
                {
                    return Scroll_X;
                }
                if (name.Equals(SCROLL_Y))
                {
                    return Scroll_Y;
                }
                if (name.Equals(SCALE_X))
                {
                    return Scale_X;
                }
                if (name.Equals(SCALE_Y))
                {
                    return Scale_Y;
                }
                if (name.Equals(ROTATION))
                {
                    return Rotation;
                }
            }catch(Exception exp)
            {
                log.Error(ExceptionString("Error at \"protected override object getParameterInternal(string name)\"", "string name = " + name), exp);
            }
            return base.getParameterInternal(name);
        }

               private void RefreshImageContent()
               {
                   IResourceManager rMan = ResourceManager.getInstance();
                   // The order of the names matters, because SequenceEqual also compares order.
                   ReadOnlyCollection<LumosDataMetadata> tmp = rMan.allResources(EResourceDataType.Image);
                   // The list is rebuilt only when the image resource names differ from the
                   // cached names.
                   if(_fileCollection==null||!_fileCollection.SequenceEqual(tmp.Select(c => c.Name)))
                    _fileCollection = tmp.Select(c => c.Name).ToList();
               }

        /// <summary>
        /// Returns without change when no name is set or the image resource does not exist, warning
        /// at most ten times in a row. Otherwise it loads the bytes from the project source and
        /// replaces Bitmap.
        /// </summary>
        private void setBitmapFromRescource()
        {
            if(string.IsNullOrEmpty(BitmapFileName))
            {
                if(_bitmapWarnCounter<10)
                {
                    log.Warn("Rescource-Name is null");
                    _bitmapWarnCounter++;
                }
                return;
            }

            if (!ResourceManager.getInstance().existsResource(EResourceDataType.Image, BitmapFileName))
            {
                if (_bitmapWarnCounter < 10)
                {
                    log.Warn("Rescource: {0} not exist!", BitmapFileName);
                    _bitmapWarnCounter++;
                }
                return;
            }

            byte[] bytes = ResourceManager.getInstance().loadResource(EResourceDataType.Image, EResourceSource.Project, BitmapFileName);                            
            
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                try
                {
                    Bitmap oldBitmap = Bitmap;
                    // The decoded image and its stream are disposed when their using blocks end.
                    // What is kept is the ObjectCopier.Clone result, not the decoded object.
                    using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(ms))
                    {
                        Bitmap = ObjectCopier.Clone((Bitmap)decoded);
                    }
                    // The previous bitmap, such as the 1x1 placeholder, is disposed only after the
                    // new one is assigned, and only if it is a different object.
                    if (oldBitmap != null && !ReferenceEquals(oldBitmap, Bitmap))
                        oldBitmap.Dispose();

                    // A 1x1 image cannot be told apart from the placeholder, so processMatrix
                    // would reload it on every call.
                    if(Bitmap.Width==1 && Bitmap.Height==1)
                    {
                        if (_bitmapWarnCounter < 10)
                        {
                            log.Warn("The Bitmap{0} of {1} got a Size of 1x1, this can bring Side-Effects with it. There is no Usecase fore. Please use a Bitmap with less 2 Pixel.", BitmapFileName, Name);
                            _bitmapWarnCounter++;
                        }                       
                    }
                }catch(IOException exp)
                {
                    log.Error(exp.ToString(), exp);
                }catch(Exception)
                {
                    throw;
                }
                
            }
            // Reached after a load attempt that passed both checks, including one whose
            // IOException was swallowed. Resetting here lets later failures warn again, up to ten
            // times.
            _bitmapWarnCounter=0;
        }


        #region ResourceManagment
        /// <summary>
        /// Yields one image reference when a name is set and nothing otherwise, so the project can
        /// see which image resource this effect needs.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ResourceReference> ProjectReferences
        {
            get
            {
                if (!string.IsNullOrEmpty(BitmapFileName))
                {
                    yield return new ResourceReference(EResourceDataType.Image, BitmapFileName);
                }
            }
        }
        #endregion


    }
}
