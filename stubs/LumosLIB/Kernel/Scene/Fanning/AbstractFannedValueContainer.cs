// Stand-in for the maker's shared library (LumosLIB): base of the fanned value containers.
using System;
using System.Linq;
using Lumos.GUI.UICustomization;
using LumosLIB.Tools;

namespace LumosLIB.Kernel.Scene.Fanning
{
    /// <summary>
    /// A container for values of type T (object: the type of its first value). It is valid when
    /// it has at least one value and none is null.
    /// </summary>
    [Serializable]
    public abstract class AbstractFannedValueContainer<T> : IFannedValueContainer
    {
        private readonly string op;
        private readonly object[] values;
        private readonly EUiValueType uiValueType;

        protected AbstractFannedValueContainer(FannedValueCreationContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            op = context.Operator;
            values = context.Values.ToArray();
            uiValueType = context.UiValueType;
        }

        public string Operator => op;

        public object[] FanningValues => values.ToArray();

        public virtual Type FanningValuesType
        {
            get
            {
                if (typeof(T) != typeof(object)) return typeof(T);
                object first = values.FirstOrDefault(c => c != null && !LumosTools.IsParameter(c));
                return first != null ? first.GetType() : typeof(T);
            }
        }

        public EUiValueType UiValueType => uiValueType;

        public virtual bool isValid
        {
            get { return values.Length > 0 && values.All(IsValidValue); }
        }

        protected virtual bool IsValidValue(object value)
        {
            return value != null;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AbstractFannedValueContainer<T>;
            return other != null && other.GetType() == GetType() && other.op == op
                   && other.uiValueType == uiValueType && values.SequenceEqual(other.values);
        }

        public override int GetHashCode()
        {
            return values.Aggregate(op.GetHashCode(), (h, v) => h * 31 + (v?.GetHashCode() ?? 0));
        }

        public override string ToString()
        {
            return values.Length == 1 ? LumosTools.ObjectToString(values[0]) : LumosTools.Implode(values, " " + op + " ");
        }
    }
}
