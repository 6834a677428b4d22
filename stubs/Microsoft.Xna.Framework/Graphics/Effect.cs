// Stand-in for the XNA renderer's Effect (Microsoft.Xna.Framework.Graphics): keeps the compiled code and the parameter values; with no GPU its shaders can't run (SpriteBatch refuses it).
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public class Effect : IDisposable
    {
        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode)
        {
            GraphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            EffectCode = effectCode ?? throw new ArgumentNullException(nameof(effectCode));
            Parameters = new EffectParameterCollection();
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }
        internal byte[] EffectCode { get; private set; }

        public void Dispose()
        {
        }
    }

    /// <summary>The code's parameter table can't be read without a GPU runtime, so a parameter exists once it is named.</summary>
    public class EffectParameterCollection
    {
        private readonly Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

        public EffectParameter this[string name]
        {
            get
            {
                lock (parameters)
                {
                    EffectParameter p;
                    if (!parameters.TryGetValue(name, out p))
                        parameters[name] = p = new EffectParameter(name);
                    return p;
                }
            }
        }
    }

    public class EffectParameter
    {
        internal EffectParameter(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        internal object Value { get; private set; }

        public void SetValue(Matrix value)
        {
            Value = value;
        }

        public void SetValue(Texture2D value)
        {
            Value = value;
        }
    }
}
