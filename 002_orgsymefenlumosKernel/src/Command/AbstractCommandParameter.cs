/*
 * Gives commands named parameters whose values are typed as bool, int, object or string. The name
 * is fixed at construction. The value is read back boxed through Value, and setValue casts its
 * argument to T. A mismatched type throws InvalidCastException, and null given to the bool or int
 * kinds fails while unboxing.
 */
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Command
{
    public abstract class AbstractCommandParameter<T> : LumosRemoteObject, ICommandParameter
    {
         private readonly string parameterName;
        private T value;

        protected AbstractCommandParameter(string parameterName)
            : base(5, 5, 1, false)
        {
            this.parameterName = parameterName;
        }

        /// <summary>
        /// Cleanup runs through the inherited Dispose(false) when the finalizer fires.
        /// </summary>
        ~AbstractCommandParameter()
        {
            Dispose(false);
        }

        public string Name
        {
            get { return parameterName; }
        }

        public object Value
        {
            get { return value; }
        }

        public void setValue(object value)
        {
            this.value = (T) value;
        }
    }

    public class BooleanCommandParameter : AbstractCommandParameter<bool>
    {
        public BooleanCommandParameter(string parameterName)
            : base(parameterName)
        {}
    }

    public class IntegerCommandParameter : AbstractCommandParameter<int>
    {
        public IntegerCommandParameter(string parameterName)
            : base(parameterName)
        {}
    }

    public class ObjectCommandParameter : AbstractCommandParameter<object>
    {
        public ObjectCommandParameter(string name)
            : base(name)
        {
        }
    }

    public class StringCommandParameter : AbstractCommandParameter<string>
    {
        public StringCommandParameter(string parameterName)
            : base(parameterName)
        {}
    }
}
