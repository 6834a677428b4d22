/*
 * Builds a tree of configured values from XML. Each node reads its handler, type, caption, for and
 * also attributes, and its children become either sub values grouped by handler name or "for"
 * values keyed by their for attribute. Lookups walk the tree with a list of nested handler names:
 * names that resolve as sub values are taken off the front, and each remaining name selects a for
 * value one level down. The public getValue and hasForValue change the list they are given.
 * Derived classes supply the actual value, its bounds and user-defined values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public abstract class AbstractValue
    {
        private readonly EUserDefinedValueType availableUserDefinedValues;
        private readonly String handler;
        private readonly String type;
        private readonly String _for;
        private readonly String[] _also;
        private readonly XmlNode baseNode;

        protected AbstractValue (XmlNode valueNode) : this(valueNode, EUserDefinedValueType.NONE)
        {}

        private readonly Dictionary<String, List<AbstractValue>> subValues = new Dictionary<string, List<AbstractValue>>();
        private readonly Dictionary<String, AbstractValue> forValues = new Dictionary<string, AbstractValue>();
        private readonly WriteOnce<String> caption = new WriteOnce<String> ("Caption");

        protected AbstractValue(XmlNode valueNode, EUserDefinedValueType availableUserDefinedValues)
        {
            this.baseNode = valueNode;
            this.availableUserDefinedValues = availableUserDefinedValues;
            handler = valueNode.GetAttributeIgnoreCase("handler");
            type = valueNode.GetAttributeIgnoreCase ("type");
            // Only a non-empty caption attribute is written into the WriteOnce holder; an empty or
            // absent one leaves it unset.
            String tmp = valueNode.GetAttributeIgnoreCase("caption");
            if (!string.IsNullOrEmpty (tmp))
                caption.Value = tmp;
            _for = valueNode.GetAttributeIgnoreCase ("for");
            tmp = valueNode.GetAttributeIgnoreCase("also");
            // A null or whitespace-only attribute gives an empty array. Otherwise the text is
            // split on commas and empty entries are dropped, but entries are not trimmed: "a,,b"
            // gives [a, b], while "a, b" keeps the space in " b".
            _also = String.IsNullOrWhiteSpace(tmp) ? new string[0] : tmp.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Each child that the ValueFactory turns into a value is filed by its attributes, and
            // for wins over handler. A child with neither attribute fails the parse, and children
            // for which the factory returns null are skipped.
            foreach (XmlNode node in valueNode.ChildNodes.GetChildNodes())
            {
                AbstractValue value = ValueFactory.getInstance().getValueInstance(node);
                if (value != null)
                {
                    if (value.For != null)
                        AddForValue(value);
                    else if (value.Handler != null)
                        AddSubValue(value);
                    else
                        throw XmlParseExceptionFactory.MissingAttribute("handler", node);
                }
            }
        }

        /// <summary>
        /// For values not built from XML: all attribute fields and the base node stay null, and no
        /// children are added.
        /// </summary>
        protected AbstractValue ()
        {
            availableUserDefinedValues = EUserDefinedValueType.NONE;
        }

        public abstract string StringValue { get; }

        public EUserDefinedValueType AvailableUserDefinedValues
        {
            get
            {
                return availableUserDefinedValues;
            }
        }

        protected abstract object getValue(object value, EValueOptions options);
        public abstract object Max { get; }
        public abstract object Min { get; }

        public string Handler
        {
            get
            {
                return handler;
            }
        }

        public string Type
        {
            get
            {
                return type;
            }
        }

        public string Caption
        {
            get { return caption.Value; }
            set { caption.Value = value; }
        }

        public string For
        {
            get
            {
                return _for;
            }
        }

        public String[] Also
        {
            get
            {
                return _also;
            }
        }

        public XmlNode BaseNode
        {
            get
            {
                return baseNode;
            }
        }


        public IList<AbstractValue> getSubValues(string handler, IList<Pair<string, bool>> nestedHandlerNames = null)
        {
            return getSubValues(handler, 0, nestedHandlerNames);
        }

        private IList<AbstractValue> getSubValues(string handler, int index, IList<Pair<String, bool>> nestedHandlerNames)
        {
            lock (subValues)
            {
                // A full match returns the whole list stored under this handler name. It holds
                // when the LessThenOrEqual check on the names at index passes, when the name at
                // index is the handler itself, or whenever the lookup is already nested (index
                // above zero).
                bool hasFullMatch = nestedHandlerNames.LessThenOrEqual (index) ||
                                object.Equals(nestedHandlerNames[index].Left, handler) ||
                                index > 0;
                if (!hasFullMatch && nestedHandlerNames.MoreThen(index))
                {
                    //schau ob in einer folgenden evtl. nur for=true statt for=technique/...
                    var optionalNodeName = nestedHandlerNames.Skip(index).SkipWhile(c => c.Right && !object.Equals (c.Left, handler)).FirstOrDefault();
                    // Entries flagged Right whose name differs from the handler are skipped, and
                    // the first entry left decides. For example, names [(technique, true),
                    // (dimmer, false)] with handler dimmer at index 0 skip technique and reach
                    // dimmer, which gives a full match.
                    hasFullMatch |= optionalNodeName != null && object.Equals(optionalNodeName.Left, handler);
                }

                List<AbstractValue> values;
                if (subValues.TryGetValue(handler, out values))
                {
                    if (hasFullMatch)
                        return values.ToList();

                    // Without a full match, only the entries whose also list contains the name at
                    // index are returned. If none do, the search moves on to the for values.
                    var nodesWithoutFor = values.Where(c => c.Also.Contains(nestedHandlerNames[index].Left)).ToList();
                    if (nodesWithoutFor.Count > 0)
                    {
                        return nodesWithoutFor;
                    }
                }

                // Tries each remaining name as a for key, in order. Index advances before
                // descending, so the child sees only the following names and treats its own sub
                // values as a full match. The first non-null result wins, and null means no level
                // had the handler.
                while (nestedHandlerNames.MoreThen(index))
                {
                    AbstractValue forValue = getForValue(nestedHandlerNames[index].Left);
                    index++;

                    if (forValue != null)
                    {
                        IList<AbstractValue> returnVal = forValue.getSubValues(handler, index, nestedHandlerNames);
                        if (returnVal != null)
                            return returnVal;
                    }
                }

                return null;
            }
        }

        public List<AbstractValue> getAllSubValues(string handler)
        {
            // Collects this level's list for the handler plus the lists of every for value,
            // recursively, into one new list. The result stays null when no level has the handler.
            List<AbstractValue> values = null;
            lock (subValues)
            {
                if (subValues.ContainsKey(handler))
                    values = subValues[handler].ToList();

                foreach (List<AbstractValue> forVals in ForValues.Select(c => c.getAllSubValues(handler)).NotNull())
                {
                    if (values == null)
                        values = forVals;
                    else
                        values.AddRange(forVals);
                }
            }
            return values;
        }

        public IEnumerable<AbstractValue> SubValues
        {
            get
            {
                lock (subValues)
                {
                    // Returns a read-only snapshot of all sub values flattened across handler
                    // names. It is taken under the lock, so later additions do not show up in it.
                    return subValues.SelectMany(c => c.Value).ToList().AsReadOnly();
                }
            }
        }

        public bool hasSubValue(string handler)
        {
            // True when the handler appears as a sub value here or under any for value at any
            // depth, because the check goes through getAllSubValues.
            return getAllSubValues (handler).NotEmpty ();
        }

        public IEnumerable<AbstractValue> ForValues
        {
            get
            {
                lock (forValues)
                {
                    return forValues.Values.ToList().AsReadOnly();
                }
            }
        }

        public AbstractValue getForValue(string handler)
        {
            lock (forValues)
            {
                if (forValues.ContainsKey(handler))
                    return forValues[handler];
                return null;
            }
        }

        public bool hasForValue(List<string> nestedHandlerNames)
        {
            lock (forValues)
            {
                if (nestedHandlerNames == null || nestedHandlerNames.Count == 0)
                    return false;
                // A one-name list that matches a direct for key is answered at once. Otherwise the
                // result is true only if, after leading sub value names are dropped, the first
                // name is a for key and the rest of the list holds one level down. For example,
                // [a, b] is true when for value a has a for value b.
                if (nestedHandlerNames.Count == 1 && forValues.ContainsKey(nestedHandlerNames[0]))
                    return true;
            }

            // Removes entries from the caller's list: leading names answered by sub values are
            // skipped before the "for" lookup. The "for" lock is not held here, as hasSubValue takes
            // the sub value lock, which the other lookups take before the "for" lock.
            while(nestedHandlerNames.NotEmpty() && hasSubValue(nestedHandlerNames[0]))
                nestedHandlerNames.RemoveAt(0);

            if (nestedHandlerNames.NotEmpty())
            {
                 AbstractValue val = getForValue(nestedHandlerNames[0]);
                 if (val != null)
                 {
                     nestedHandlerNames.RemoveAt(0);
                     return val.hasForValue(nestedHandlerNames);
                 }
            }
            return false;
        }

        private void AddSubValue(AbstractValue value)
        {
            if (value.Handler == null)
                throw new ArgumentException("Handler Property must be set!", "value"); 

            lock (subValues)
            {
                // Sub values with the same handler name accumulate in insertion order.
                if (!subValues.ContainsKey(value.Handler))
                    subValues[value.Handler] = new List<AbstractValue>();
                subValues[value.Handler].Add(value);
            }
        }

        private void AddForValue (AbstractValue value)
        {
            if (value.For == null)
                throw new ArgumentException("For Property must be set!", "value");

            lock (forValues)
            {
                // Keyed assignment, so a later value with the same for attribute replaces the
                // earlier one.
                forValues[value.For] = value;
            }
        }

        public object getValue(Object value, IList<string> nestedHandlerNames, EValueOptions options = EValueOptions.NONE)
        {
            // Leading names that resolve as sub values anywhere in this tree are removed from the
            // caller's list. The first remaining name then selects a for value to descend into.
            while (nestedHandlerNames.NotEmpty () && hasSubValue (nestedHandlerNames[0]))
                nestedHandlerNames.RemoveAt (0);

            if (nestedHandlerNames.NotEmpty())
            {
                var val = getForValue(nestedHandlerNames[0]);
                // The name is consumed even when no for value matches; the value is then computed
                // at this level by the derived getValue.
                nestedHandlerNames.RemoveAt (0);
                if (val != null)
                {
                    return val.getValue(value, nestedHandlerNames, options);
                }
            }
            return getValue(value, options);
        }

        public abstract void setUserDefinedValue (object newValue, EUserDefinedValueType type);
        public abstract object getUserDefinedValue (EUserDefinedValueType type);

    }
}
