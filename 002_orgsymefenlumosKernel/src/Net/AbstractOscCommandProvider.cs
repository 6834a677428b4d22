/*
 * Abstract OSC command provider that maps remote and answer commands to OSC address paths, parses
 * addresses back into a command with parameters, and offers Concat for joining segments.
 */
using System;
using LumosLIB.Tools;
using LumosProto;

namespace org.symefen.lumos.Kernel.Net
{
    public abstract class AbstractOscCommandProvider : IOSCCommandProvider
    {
        #region IOSCCommandProvider

        public abstract string Base { get; }

        public abstract string GetOscCommand(EOscRemoteCommand command);

        public abstract string GetOscCommand(EOscAnswerCommand command);

        public abstract Pair<EOscRemoteCommand, string[]> GetCommand(string osc);

        #endregion

        #region ctor

        protected AbstractOscCommandProvider() { }

        public static string Concat(string osc1, string osc2)
        {
            // Joins with exactly one slash: "a/"+"b" and "a"+"/b" give "a/b", "a/"+"/b" drops one
            // slash, and "a"+"b" adds one.
            if (osc1.EndsWith("/") ^ osc2.StartsWith("/")) return osc1 + osc2;
            else if (osc1.EndsWith("/") && osc2.StartsWith("/")) return osc1 + osc2.Substring(1);
            return osc1 + "/" + osc2;
        }

        #endregion
    }
}
