/*
 * Supplies parameter categories as paths of labels passed through the statically imported _
 * helper, for example Wrapper then Devices. Every property builds a new ParameterCategory on each
 * read, so two reads of the same property return distinct objects. Top-level groups are Converter,
 * Wrapper, Logic, Logging and Value-Object.
 */
using static LumosLIB.Tools.I18n.DummyT;

namespace org.symefen.lumos.Kernel.Input.v2 {
	public static class KnownCategories {

		public static LumosLIB.Kernel.ParameterCategory CONVERTER {
			get {
				// Top-level Converter category with no sub-category.
				return new LumosLIB.Kernel.ParameterCategory(_("Converter"));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory BITMAP {
			get {
				// The second constructor argument nests a sub-category, giving the path Converter
				// then Bitmap.
				return new LumosLIB.Kernel.ParameterCategory(_("Converter"), new LumosLIB.Kernel.ParameterCategory(_("Bitmap")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory WRAPPER {
			get {
				// Top-level Wrapper category, which every other wrapper property below extends
				// with one or more sub-categories.
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory MASTER {
			get {
				// Wrapper then Master.
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Master")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory DEVICES {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Devices")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory EXECUTORS {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Executors")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory GENERALS {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Generals")));
			}
		}
		public static LumosLIB.Kernel.ParameterCategory SCENELISTS {
			get {
				// The label is Cuelists even though the property is named SCENELISTS.
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Cuelists")));
			}
		}
		public static LumosLIB.Kernel.ParameterCategory TIMECODES {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Timecodes")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory SOUNDS {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Sounds")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory INTERFACES {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Interfaces")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory ELECTRICITY {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Electricity")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory MACROBOARDS {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Macro Boards")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory MODBUS {
			get {
				// Three levels deep, built by nesting twice: Wrapper, then Fieldbus, then Modbus.
				return new LumosLIB.Kernel.ParameterCategory(_("Wrapper"), new LumosLIB.Kernel.ParameterCategory(_("Fieldbus"), new LumosLIB.Kernel.ParameterCategory(_("Modbus"))));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory LOGIC {
			get {
				// Top-level Logic category, kept separate from the Logging category below.
				return new LumosLIB.Kernel.ParameterCategory(_("Logic"));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory LOGGING {
			get {
				return new LumosLIB.Kernel.ParameterCategory(_("Logging"));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory FLIP_FLOP {
			get {
				// Logic then Flip-Flop, sharing its top label with LOGIC.
				return new LumosLIB.Kernel.ParameterCategory(_("Logic"), new LumosLIB.Kernel.ParameterCategory(_("Flip-Flop")));
			}
		}

		public static LumosLIB.Kernel.ParameterCategory VALUE_OBJECT {
			get {
				// Top-level Value-Object category with no sub-category.
				return new LumosLIB.Kernel.ParameterCategory(_("Value-Object"));
			}
		}
	}
}
