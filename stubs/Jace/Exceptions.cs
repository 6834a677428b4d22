// Stand-in for the Jace expression engine's exceptions (a formula that can't be parsed, a variable with no value).
using System;

namespace Jace
{
    public class ParseException : Exception
    {
        public ParseException(string message) : base(message)
        {
        }
    }

    public class VariableNotDefinedException : Exception
    {
        public VariableNotDefinedException(string message) : base(message)
        {
        }
    }
}
