using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX.Filter;

namespace org.symefen.lumos.Kernel.DMX.Register
{
    /// <summary>
    /// Copies DMX input channels (In) to DMX output channels (Out). With as many In as Out
    /// addresses they are paired in order; otherwise every In channel feeds every Out channel.
    /// </summary>
    [Serializable]
    public class DMXIn_2_OutMapping
    {
        public DMXIn_2_OutMapping(DMXAddress inAddress, DMXAddress outAddress)
        {
            In = inAddress;
            Out = outAddress;
            MappingMode = EInMappingMode.HTP;
        }

        public DMXAddress In { get; private set; }

        public DMXAddress Out { get; private set; }

        public EInMappingMode MappingMode { get; set; }

        /// <summary>
        /// Per input channel (0-based index into the DMX input, as in the input messages) the
        /// output addresses (1-based) it feeds.
        /// </summary>
        public IEnumerable<KeyValuePair<int, HashSet<int>>> MappingFlattend
        {
            get
            {
                int[] ins = In.Adresses.ToArray();
                int[] outs = Out.Adresses.ToArray();
                Dictionary<int, HashSet<int>> result = new Dictionary<int, HashSet<int>>();
                for (int i = 0; i < ins.Length; i++)
                {
                    HashSet<int> dest;
                    if (!result.TryGetValue(ins[i] - 1, out dest))
                        result[ins[i] - 1] = dest = new HashSet<int>();
                    if (ins.Length == outs.Length)
                        dest.Add(outs[i]);
                    else
                        dest.UnionWith(outs);
                }
                return result;
            }
        }

        public override string ToString()
        {
            return In + " => " + Out + " (" + MappingMode + ")";
        }
    }
}
