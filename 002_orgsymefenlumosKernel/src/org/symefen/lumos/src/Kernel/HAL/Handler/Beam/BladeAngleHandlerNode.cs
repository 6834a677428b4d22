/*
 * Handler node that reads a blade's point of rotation from a device definition XML node into
 * AngleCenter. It extends the ranges handler base but validates no ranges and exposes no single
 * property to handle, so parsing is all it adds. Instances come only from createDefaultInstance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.src.Kernel.HAL.Handler.Beam {
    sealed class BladeAngleHandlerNode : AbstractRangesHandlerNode {

        public enum EAngleCenter {
            _1stCorner, _2ndCorner, Center
        }

        /// <summary>
        /// Passes NORMAL zero-value handling and BY_TIMESTAMP dependency blocking to the base.
        /// </summary>
        private BladeAngleHandlerNode() : base(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP) { }

        public static BladeAngleHandlerNode createDefaultInstance() {
            return new BladeAngleHandlerNode();
        }

        public EAngleCenter AngleCenter { get; private set; }

        
        /// <summary>
        /// Yields nothing, so the base has no ranges to check.
        /// </summary>
        protected override IEnumerable<SupportedRanges> CheckedRanges {
            get {
                yield break;
            }
        }

        public override void parseXmlNode(XmlNode ddfnode) {
            // Base parsing runs first, so its errors surface before the point-of-rotation check.
            base.parseXmlNode(ddfnode);

            var cdata = LumosTools.GetAttributeIgnoreCase(ddfnode, "pointofrotation");
            if (String.IsNullOrEmpty(cdata)) {
                throw XmlParseExceptionFactory.MissingAttribute("pointofrotation", ddfnode);
            }

            // The value is normalized before matching: surrounding whitespace goes first, then
            // leading and trailing underscores and hyphens, then case is folded. For example
            // "-2nd_" becomes "2nd" and gives _2ndCorner, and " CENTER " gives Center. Inner
            // characters are kept, so "1st_corner" does not match.
            switch (cdata.Trim().Trim('_', '-').ToLowerInvariant()) {
                case "1stcorner":
                case "1st":
                case "1":
                    AngleCenter = EAngleCenter._1stCorner;
                    break;

                case "2ndcorner":
                case "2nd":
                case "2":
                    AngleCenter = EAngleCenter._2ndCorner;
                    break;

                case "center":
                case "c":
                    AngleCenter = EAngleCenter.Center;
                    break;

                // Reports the value as it was written, before normalization.
                default:
                    throw XmlParseExceptionFactory.InvalidAttribute("pointofrotation", cdata, ddfnode);
            }
        }


        protected override IDeviceProperty SingleHandleProperty {
            get { return null; }
        }
    }
}
