/*
 * Lists the directions a matrix pattern can scroll, with NONE as value 0, the enum's default.
 */
namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Directions in which a matrix pattern moves.
    /// </summary>
    public enum EMatrixScrollDirection
    {
        NONE,
        RIGHT,
        LEFT,
        UP,
        DOWN,
        RIGHTUP,
        RIGHTDOWN,
        LEFTUP,
        LEFTDOWN,
        HORICENTER_IN,
        HORICENTER_OUT,
        VERTICENTER_IN,
        VERTICENTER_OUT,
        QUADCENTER_IN,
        QUADCENTER_OUT,
        CIRCLE_CLOCKWISE,
        HALFCIR_TOP,

        /// <summary>
        /// Right is a second name for RIGHT's value 1.
        /// </summary>
        Right = RIGHT
    }
}
