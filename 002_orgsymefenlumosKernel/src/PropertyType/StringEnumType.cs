/*
 * Enum property type over EnumString values, with image lists turned off.
 */
using System.Collections.Generic;
using System.Linq;
namespace org.symefen.lumos.Kernel.PropertyType
{
	public class StringEnumType : AbstractEnumType<EnumString>
	{
		public StringEnumType(IEnumerable<string> strings)
			: this(String2Enum(strings))
		{
		}
		public StringEnumType(IEnumerable<EnumString> strings)
			: base(strings)
		{
		}

		private StringEnumType() { }

        public override bool SupportsImageList
        {
            get
            {
                return false;
            }
        }

		private static IEnumerable<EnumString> String2Enum(IEnumerable<string> input)
		{
			List<EnumString> strings = new List<EnumString>();
			// Each string is numbered by its position: Red, Green gives Red as 0 and Green as 1.
			foreach (var item in input)
			{
				strings.Add(new EnumString(item, strings.Count));
			}
			// Empty input still yields one entry at index 0, so the list is never empty.
			if (strings.Count == 0)
				strings.Add(new EnumString("", 0));
			return strings;
		}
		protected override AbstractEnumType<EnumString> createClone()
		{
			return new StringEnumType();
		}
	}
}
