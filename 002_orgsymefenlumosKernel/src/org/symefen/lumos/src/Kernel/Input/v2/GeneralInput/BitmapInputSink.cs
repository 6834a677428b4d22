using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Input.v2;

namespace org.symefen.lumos.src.Kernel.Input.v2.GeneralInput {
    /// <summary>
    /// Sink for pictures (bitmaps, colours, image bytes); the given delegate takes each value and
    /// tells whether it was accepted.
    /// </summary>
    public class BitmapInputSink : AbstractInputSink {
        private readonly Func<object, bool> _setBitmap;

        public BitmapInputSink(string id, string displayName, ParameterCategory category, Func<object, bool> setBitmap)
            : base(id, displayName, category) {
            if (setBitmap == null) throw new ArgumentNullException(nameof(setBitmap));
            _setBitmap = setBitmap;
        }

        public override bool UpdateValue(object newValue) {
            return _setBitmap(newValue);
        }

        public override EWellKnownInputType AutoGraphIOType => EWellKnownInputType.NONE;

        public override object Min => null;

        public override object Max => null;
    }
}
