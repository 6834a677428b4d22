/*
 * A mixer node with a name and an owning user. It is built through AbstractMixable, so it gets its
 * register timestamp from the global mixer like any other mixable.
 */
using org.symefen.lumos.Kernel.Mixer.Register;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.Kernel.Mixer.SubMixer
{
    public class SubMixer : AbstractMixable, ISubMixer
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SubMixer));

        public SubMixer(string name, IMixerUser user) : base(name,user)
        {
            
        }
        public override bool HasValues
        {
            get { throw new System.NotSupportedException(); }
        }

        public override System.Collections.Generic.List<IPropertyValue> getMixedPropertyValues()
        {
            throw new System.NotSupportedException();
        }

        public IMixerRegister getSubRegister(string name)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The text form is a fixed prefix followed by Name, so the name "Main" gives "SubMixer:
        /// Main".
        /// </summary>
        public override string ToString()
        {
            return "SubMixer: " + Name;
        }
    }
}
