/*
 * Produces a matrix effect in which bands of color scroll across the matrix in a chosen direction.
 * The chosen color item list, or four built-in colors when none is chosen, is expanded into
 * scrollColors, with each color repeated in proportion to the matrix size. processMatrix keeps a
 * colors buffer that persists between frames and is sized to the input. When the buffer or the
 * expanded list is missing, or the input shape changes, createNewScroll rebuilds both and calls
 * createScroll repeatedly to fill the buffer; otherwise each frame makes one createScroll step.
 * Each step for a supported direction writes the color at position into the entering edge, line or
 * ring, advances position with wraparound, and returns a copy of the buffer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter {
    public class MxColorScroll : AbstractFadeMxEffect {
        
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MxColorScroll));


        /// <summary>
        /// Parameter keys matched by getParameterInternal and setParameterInternal and published in
        /// ParametersInternal.
        /// </summary>
        public const string DIRECTION = "Direction";
        public const string COLOR_LIST = "Color List";

        
        /// <summary>
        /// Expanded color sequence that the scroll walks through. It is rebuilt from colorlist in
        /// createNewScroll, and clearing it forces a rebuild on the next frame.
        /// </summary>
        private readonly List<Color> scrollColors = new List<Color>();
        /// <summary>
        /// Base colors taken from the selected item list, or the four defaults.
        /// </summary>
        private readonly List<Color> colorlist = new List<Color>();
        /// <summary>
        /// Persistent frame buffer indexed [row, column]. Each step shifts it in place, so its
        /// contents carry over from one frame to the next.
        /// </summary>
        private Color[,] colors;
        /// <summary>
        /// Index into scrollColors of the next color to enter. It is kept across rebuilds and
        /// wrapped back to 0 whenever it reaches the list length.
        /// </summary>
        private int position;

        public MxColorScroll()
            : base(5.0, false) {
            // Starts scrolling right with no list chosen. updateColorList covers that case with
            // the built-in default colors.
            Direction = EMatrixScrollDirection.RIGHT;
            ColorList = IDWrapper.Empty;
            updateColorList();
        }

        [UpdateParameter(true, false)]
        public EMatrixScrollDirection Direction {
            get;
            set;
        }

        private IDWrapper _colorList;
        [UpdateParameter(true, false)]
        public IDWrapper ColorList {
            get {
                return _colorList;
            }
            set {
                // A reload only happens when the value actually changes, so assigning the same
                // list again keeps the running scroll intact.
                if (!object.Equals(_colorList, value)) {
                    _colorList = value;
                    updateColorList();
                }
            }
        }

        public override String Name {
            get {
                return "Color Scroll";
            }
        }

        protected override ILumosLog Log {
            get {
                return log;
            }
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal {
            get {
                // Offers every direction except the three removed below.
                List<Object> eColorScrollDirection = Enum.GetValues(typeof(EMatrixScrollDirection)).Cast<Object>().ToList();
                //Remove this values - those are no usefule  directions for scrolling
                eColorScrollDirection.Remove(EMatrixScrollDirection.NONE);
                eColorScrollDirection.Remove(EMatrixScrollDirection.HALFCIR_TOP);
                eColorScrollDirection.Remove(EMatrixScrollDirection.CIRCLE_CLOCKWISE);
                // Only item lists holding EnumColor items are offered as color list choices,
                // because updateColorList casts each item to EnumColor.
                var colorLists = ItemListManager.getInstance().ItemLists.Where(c => c.ItemType == typeof(EnumColor)).Select(c => new IDWrapper(c.ID, c.Name));

                // The base parameters come first; the two effect-specific ones are appended after
                // them.
                List<AttachableParameter> ret = new List<AttachableParameter>(base.ParametersInternal);
                ret.Add(new AttachableParameter(DIRECTION, null, typeof(EMatrixScrollDirection), eColorScrollDirection.ToArray()));
                ret.Add(new AttachableParameter(COLOR_LIST, null, typeof(IDWrapper), colorLists.Cast<Object>().ToArray()));
                return ret;
            }
        }

        protected override Object getParameterInternal(String name) {
            if (name.Equals(DIRECTION))
                return Direction;
            if (name.Equals(COLOR_LIST))
                return ColorList;
            return base.getParameterInternal(name);
        }

        protected override Boolean setParameterInternal(String name, Object value) {
            // A value of the wrong type does not match here and falls through to the base class.
            if (name.Equals(DIRECTION) && value is EMatrixScrollDirection) {
                Direction = (EMatrixScrollDirection)value;
                return true;
            }
            if (name.Equals(COLOR_LIST) && value is IDWrapper) {
                ColorList = value as IDWrapper;
                return true;
            }

            return base.setParameterInternal(name, value);
        }


        private void updateColorList() {

            // With no list selected, the four fixed colors are used. Clearing scrollColors makes
            // the next processMatrix call rebuild the expanded sequence.
            if (ColorList.Equals(IDWrapper.Empty)) {
                lock (colorlist) {
                    colorlist.Clear();
                    colorlist.Add(Color.Red);
                    colorlist.Add(Color.Green);
                    colorlist.Add(Color.Blue);
                    colorlist.Add(Color.Yellow);
                }

                lock (scrollColors) {
                    scrollColors.Clear();
                }
            }
            else {
                IItemList list = ItemListManager.getInstance().GetItemListByID(ColorList.ID);
                // An ID that no longer resolves to a list leaves both lists as they were, so the
                // previous colors keep scrolling.
                if (list != null) {
                    lock (colorlist) {
                        colorlist.Clear();
                        colorlist.AddRange(list.Items.Cast<EnumColor>().Select(c => c.ColorColor));

                        lock (scrollColors) {
                            scrollColors.Clear();
                        }
                    }
                }
            }
        }

        protected override Boolean processMatrix(Matrix input, out Matrix output) {
            // A rebuild is needed when nothing has been expanded yet, when updateColorList cleared
            // the sequence, or when the input's row or column count differs from the buffer's.
            if (scrollColors.Count == 0 || colors == null || colors.GetLength(0) != input.Rows || colors.GetLength(1) != input.Columns) {
                // Rebuilding reads colorlist, so this lock keeps updateColorList from refilling it
                // in the middle of the expansion.
                lock (colorlist) {
                    output = createNewScroll(input);
                }
            }
            else {
                lock (scrollColors) {
                    output = createScroll(input);
                }
            }
            return true;
        }


        protected override Boolean preUpdateChildParametersHook() {
            if (!base.preUpdateChildParametersHook())
                return false;
            // When no color list is chosen, a default color item list is fetched or created and
            // assigned through setParameter. A successful assignment returns false, the same
            // result as when the base hook returns false.
            if (ColorList.Equals(IDWrapper.Empty)) {
                var itemList = ItemListManager.getInstance().GetOrCreateDefaultItemList(ColorItemList.COLORLIST_TYPE);
                if (itemList != null) {
                    if (setParameter(this.WithName(COLOR_LIST, false), new IDWrapper(itemList.ID, itemList.Name)))
                        return false;
                }
            }
            return true;
        }       

        /// <summary>
        /// forms a new Matrix from the colors behind this object
        /// </summary>
        /// <returns>a new Matrix</returns>
        private Matrix createNewScroll(Matrix m) {

            // The old buffer is discarded, so scrolling restarts from a blank buffer sized to m.
            scrollColors.Clear();
            colors = new Color[m.Rows, m.Columns];
            foreach (Color c in colorlist) {
                // Each color is repeated once per six cells of the longer side, at least once. For
                // example, a 12x8 matrix gives 2 copies, so four colors yield 8 entries, while a
                // 5x5 matrix gives 1 copy each.
                int nb = Math.Max(Math.Max(m.Rows, m.Columns) / 6, 1);
                for (int i = 0; i < nb; i++)
                    scrollColors.Add(c);
            }

            // An empty item list leaves nothing to scroll, so the input passes through unchanged,
            // and the next frame tries the rebuild again.
            if (scrollColors.Count == 0)
                return m;


            // The sequence may now be shorter than before, so a position carried over from the old
            // list is reset.
            if (position >= scrollColors.Count)
                position = 0;

            int half_r = 0;

            switch (Direction) {
                // Directions without a case here, such as the three hidden in ParametersInternal,
                // return the input. createScroll does the same for them.
                default:
                    return m;
                case EMatrixScrollDirection.UP:
                case EMatrixScrollDirection.DOWN:
                    // Rows - 1 warm-up steps plus the returned one make Rows pushes, so every row
                    // holds a list color before the first output. A 4-row matrix takes 4 calls,
                    // and each call also advances position.
                    for (int i = 0; i < m.Rows - 1; i++) {
                        createScroll(m);
                    }
                    return createScroll(m);

                case EMatrixScrollDirection.LEFT:
                case EMatrixScrollDirection.RIGHT:
                    // Same warm-up as above, counted over columns.
                    for (int i = 0; i < m.Columns - 1; i++) {
                        createScroll(m);
                    }
                    return createScroll(m);
                case EMatrixScrollDirection.RIGHTUP:
                case EMatrixScrollDirection.RIGHTDOWN:
                case EMatrixScrollDirection.LEFTUP:
                case EMatrixScrollDirection.LEFTDOWN:
                    // Diagonal modes are warmed up with Rows + Columns calls, for example 9 calls
                    // on a 4x5 matrix.
                    for (int i = 0; i < m.Rows + m.Columns - 1; i++) {
                        createScroll(m);
                    }
                    return createScroll(m);

                case EMatrixScrollDirection.HORICENTER_OUT:
                case EMatrixScrollDirection.HORICENTER_IN:
                    // Half the row count plus two further steps are run. This is enough to
                    // reach the centre from the edges.
                    half_r = m.Rows / 2;
                    for (int i = 0; i <= half_r; i++) {
                        createScroll(m);
                    }
                    return createScroll(m);

                case EMatrixScrollDirection.VERTICENTER_OUT:
                case EMatrixScrollDirection.VERTICENTER_IN:
                    half_r = m.Columns / 2;
                    for (int i = 0; i <= half_r; i++) {
                        createScroll(m);
                    }
                    return createScroll(m);

                case EMatrixScrollDirection.QUADCENTER_IN:
                case EMatrixScrollDirection.QUADCENTER_OUT:
                    // Quad modes are counted from the smaller side, matching the ring count used
                    // in createScroll.
                    if (m.Rows > m.Columns) {
                        half_r = m.Columns / 2;
                    }
                    else {
                        half_r = m.Rows / 2;
                    }
                    for (int i = 0; i <= half_r; i++) {
                        createScroll(m);
                    }
                    return createScroll(m);
            }
        }

        /// <summary>
        /// creates a new matrix with a scroll effect
        /// </summary>
        /// <param name="m">a matrix of correct shape</param>
        /// <returns>a new matrix with shifted colors</returns>
        private Matrix createScroll(Matrix m) {
            int pos = 0;
            int half_r = 0;
            switch (Direction) {
                default:
                    return m;

                case EMatrixScrollDirection.UP:
                    // Rows are copied from the next-to-last one backwards, so each row is moved
                    // before it is overwritten. The new color enters at row 0 and travels toward
                    // higher row indices.
                    for (int a = m.Rows - 2; a >= 0; a--) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a + 1, b] = colors[a, b];
                        }
                    }
                    for (int b = 0; b < m.Columns; b++) {
                        colors[0, b] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.LEFTUP:
                    for (int a = m.Rows - 2; a >= 0; a--) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a + 1, b] = colors[a, b];
                        }
                    }
                    // Row 0 gets a descending run of indices, so column i receives
                    // scrollColors[position - i] wrapped. With 8 entries and position 1, the
                    // columns get 1, 0, 7, 6 and so on, which gives a diagonal slant.
                    pos = position;
                    for (int i = 0; i < m.Columns; i++) {
                        colors[0, i] = scrollColors[pos];
                        if (pos == 0) {
                            pos = scrollColors.Count - 1;
                        }
                        else {
                            pos--;
                        }
                    }
                    break;

                case EMatrixScrollDirection.LEFT:
                    // Columns move toward higher indices, and the new color enters at column 0.
                    for (int a = m.Columns - 2; a >= 0; a--) {
                        for (int b = 0; b < m.Rows; b++) {
                            colors[b, a + 1] = colors[b, a];
                        }
                    }
                    for (int c = 0; c < m.Rows; c++) {
                        colors[c, 0] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.LEFTDOWN:
                    // Ascending copy moves rows toward lower indices, and the new color enters at
                    // the last row, starting its descending run at column 0.
                    for (int a = 1; a < m.Rows; a++) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a - 1, b] = colors[a, b];
                        }
                    }
                    pos = position;
                    for (int i = 0; i < m.Columns; i++) {
                        colors[m.Rows - 1, i] = scrollColors[pos];
                        if (pos == 0) {
                            pos = scrollColors.Count - 1;
                        }
                        else {
                            pos--;
                        }
                    }
                    break;

                case EMatrixScrollDirection.DOWN:
                    // Rows move toward lower indices, and the new color fills the last row.
                    for (int a = 1; a < m.Rows; a++) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a - 1, b] = colors[a, b];
                        }
                    }
                    for (int b = 0; b < m.Columns; b++) {
                        colors[m.Rows - 1, b] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.RIGHTDOWN:
                    for (int a = 1; a < m.Rows; a++) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a - 1, b] = colors[a, b];
                        }
                    }
                    pos = position;
                    // Same descending run as LEFTDOWN, but laid out from the last column
                    // backwards, which mirrors the slant.
                    for (int i = m.Columns - 1; i >= 0; i--) {
                        colors[m.Rows - 1, i] = scrollColors[pos];
                        if (pos == 0) {
                            pos = scrollColors.Count - 1;
                        }
                        else {
                            pos--;
                        }
                    }
                    break;

                case EMatrixScrollDirection.RIGHT:
                    // Columns move toward lower indices, and the new color fills the last column.
                    for (int a = 1; a < m.Columns; a++) {
                        for (int b = 0; b < m.Rows; b++) {
                            colors[b, a - 1] = colors[b, a];
                        }
                    }
                    for (int b = 0; b < m.Rows; b++) {
                        colors[b, m.Columns - 1] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.RIGHTUP:
                    for (int a = m.Rows - 2; a >= 0; a--) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a + 1, b] = colors[a, b];
                        }
                    }
                    pos = position;
                    // Same shift as UP, with row 0 filled from the last column backwards.
                    for (int i = m.Columns - 1; i >= 0; i--) {
                        colors[0, i] = scrollColors[pos];
                        if (pos == 0) {
                            pos = scrollColors.Count - 1;
                        }
                        else {
                            pos--;
                        }
                    }
                    break;

                case EMatrixScrollDirection.HORICENTER_OUT:
                    half_r = m.Rows / 2;

                    // The upper half shifts toward row 0 and the lower half toward the last row,
                    // moving colors outward from the middle.
                    for (int a = 1; a <= half_r; a++) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a - 1, b] = colors[a, b];
                            colors[m.Rows - a, b] = colors[m.Rows - a - 1, b];
                        }
                    }
                    // With 6 rows, half_r is 3 and the color goes to rows 3 and 2; with 5 rows,
                    // both writes hit the single center row 2.
                    for (int i = 0; i < m.Columns; i++) {
                        colors[half_r, i] = scrollColors[position];
                        colors[m.Rows - 1 - half_r, i] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.HORICENTER_IN:
                    half_r = m.Rows / 2;

                    // Iterating from the middle outward copies each row from its outer neighbor
                    // before that neighbor is replaced. The new color then enters at both edge
                    // rows.
                    for (int a = half_r; a > 0; a--) {
                        for (int b = 0; b < m.Columns; b++) {
                            colors[a, b] = colors[a - 1, b];
                            colors[m.Rows - 1 - a, b] = colors[m.Rows - a, b];
                        }
                    }
                    for (int i = 0; i < m.Columns; i++) {
                        colors[0, i] = scrollColors[position];
                        colors[m.Rows - 1, i] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.VERTICENTER_OUT:
                    half_r = m.Columns / 2;

                    // Column counterpart of HORICENTER_OUT: columns move outward and the new color
                    // is written at the center column or columns.
                    for (int a = 1; a <= half_r; a++) {
                        for (int b = 0; b < m.Rows; b++) {
                            colors[b, a - 1] = colors[b, a];
                            colors[b, m.Columns - a] = colors[b, m.Columns - a - 1];
                        }
                    }
                    for (int i = 0; i < m.Rows; i++) {
                        colors[i, half_r] = scrollColors[position];
                        colors[i, m.Columns - half_r - 1] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.VERTICENTER_IN:
                    half_r = m.Columns / 2;

                    // Column counterpart of HORICENTER_IN: the new color enters at the first and
                    // last columns and moves inward.
                    for (int a = half_r; a > 0; a--) {
                        for (int b = 0; b < m.Rows; b++) {
                            colors[b, a] = colors[b, a - 1];
                            colors[b, m.Columns - a - 1] = colors[b, m.Columns - a];
                        }
                    }
                    for (int i = 0; i < m.Rows; i++) {
                        colors[i, 0] = scrollColors[position];
                        colors[i, m.Columns - 1] = scrollColors[position];
                    }
                    break;

                case EMatrixScrollDirection.QUADCENTER_IN:
                    // This is rows rounded up by half, minus one, i.e. the index of the innermost
                    // ring. Both 5 and 6 rows give 2.
                    int half_r_temp = m.Rows / 2 + m.Rows % 2 - 1;
                    int half_c = m.Columns / 2 + m.Columns % 2 - 1;
                    int min = Math.Min(half_c, half_r_temp);

                    // Each pass paints a rectangle one cell smaller on every side, so ring a ends
                    // up with scrollColors[position - a]. The outer ring shows the newest color,
                    // and older colors sit further in, so colors appear to move inward. The whole
                    // buffer is redrawn rather than shifted.
                    for (int a = 0; a <= min; a++) {
                        pos = position - a;
                        // A while loop rather than a single addition still wraps when the offset
                        // exceeds the list length.
                        while (pos < 0) {
                            pos = scrollColors.Count + pos;
                        }
                        for (int x = a; x < m.Columns - a; x++) {
                            for (int y = a; y < m.Rows - a; y++) {
                                colors[y, x] = scrollColors[pos];
                            }
                        }
                    }
                    break;

                case EMatrixScrollDirection.QUADCENTER_OUT:
                    half_r_temp = m.Rows / 2 + m.Rows % 2 - 1;
                    half_c = m.Columns / 2 + m.Columns % 2 - 1;
                    min = Math.Min(half_r_temp, half_c);

                    for (int a = 0; a <= min; a++) {
                        // Reversed offsets: the outer ring gets position - min and the center gets
                        // position. For example, with position 2 and min 2, IN paints rings 2, 1,
                        // 0 and OUT paints rings 0, 1, 2.
                        pos = position - min + a;
                        while (pos < 0) {
                            pos = scrollColors.Count + pos;
                        }
                        for (int x = a; x < m.Columns - a; x++) {
                            for (int y = a; y < m.Rows - a; y++) {
                                colors[y, x] = scrollColors[pos];
                            }
                        }
                    }
                    break;
            }
            position++;
            if (position >= scrollColors.Count)
                position = 0;

            // The buffer is changed in place on the next step, so copying it keeps those later
            // shifts out of the matrix returned now.
            Color[,] temp = (Color[,])colors.Clone();

            return Matrix.FromColors(temp);
        }



        /// <summary>
        /// Only the two parameters are copied. The clone starts with no buffer, so its first
        /// processMatrix call rebuilds from scratch.
        /// </summary>
        protected override AbstractFadeMxEffect cloneAbstractFadeMxEffect() {
            MxColorScroll ret = new MxColorScroll();
            ret.Direction = Direction;
            ret.ColorList = ColorList;
            return ret;
        }
    }
}
