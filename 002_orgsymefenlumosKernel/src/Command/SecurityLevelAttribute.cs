/*
 * Marks a method with an integer security level that is stored unchanged; each method can carry
 * only one, and overrides do not inherit it.
 */
using System;

namespace org.symefen.lumos.Kernel.Command
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class SecurityLevelAttribute : Attribute
    {
        private readonly int securityLevel;

        public SecurityLevelAttribute(int securityLevel)
        {
            this.securityLevel = securityLevel;
        }

        public int SecurityLevel
        {
            get { return securityLevel; }
        }
    }
}
