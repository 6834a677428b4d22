/*
 * Static helpers that build an AutoFadeDecorator from a scene's output values or from loose
 * property values and push it onto a mixer register. A decorator with no values is still returned
 * but is not pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Mixer.Register;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    public class FadeTools
    {
        public static IFadeable CreateAutoFadeDecorator(IScene scene, ref HALTimestamp timestamp)
        {
            if (scene == null)
                throw new ArgumentNullException("scene");
            AutoFadeDecorator dec = new AutoFadeDecorator();
            // The timestamp goes to the scene by reference, so whatever the scene writes into it
            // reaches the caller.
            dec.setIOutputValues(scene.GetOutputValues(ref timestamp));
            return dec;
        }

        public static IFadeable PushSceneInRegister(IMixerRegister register, IScene scene)
        {
            // Starts the scene at timestamp 0 and drops whatever the scene writes back into it.
            HALTimestamp time = new HALTimestamp(0);
            return PushSceneInRegister(register, scene, ref time);
        }

        public static IFadeable PushValuesInRegister(IMixerRegister register, params IPropertyValue[] values)
        {
            AutoFadeDecorator dec = new AutoFadeDecorator();
            // A null array counts as empty. Entries are keyed by device property ID, so two values
            // for one property make ToDictionary throw ArgumentException; each entry must also be
            // an IOutputValue or the cast throws.
            Dictionary<org.symefen.lumos.Kernel.DeviceProperties.DevicePropertyID, IOutputValue> dict = LumosTools.NullToEmpty(values).ToDictionary((c) => ((IOutputValue)c).Property.getDevicePropertyID(), (c) => (IOutputValue)c);
            dec.setIOutputValues(dict);
            if (dec.Count > 0)
                register.pushProcessableValue(dec);
            return dec;
        }

        public static IFadeable PushSceneInRegister(IMixerRegister register, IScene scene, ref HALTimestamp timestamp)
        {
            if (register == null)
                throw new ArgumentNullException("register");

            IFadeable dec = CreateAutoFadeDecorator(scene, ref timestamp);
            if (dec.Count > 0)
                register.pushProcessableValue(dec);
            return dec;
        }
    }
}
