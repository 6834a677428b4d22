namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// White channels are pinned to white-only mixing whatever the definition file asks.
    /// </summary>
    internal class SomeWhiteColorHandlerNode : CustomColorHandlerNode
    {
        
        /// <summary>
        /// Default constructor
        /// </summary>
        private SomeWhiteColorHandlerNode() : base() {
            base.Mode = ERGBPlusLogicHandling.WHITE_ONLY;
        }

        /// <summary>
        /// Returns a new instance of this class.
        /// </summary>
        /// <returns>New instance of this class.</returns>
        new public static SomeWhiteColorHandlerNode getDefaultInstance()
        {
            return new SomeWhiteColorHandlerNode();
        }

        /// <summary>
        /// The setter ignores writes so parsing or callers cannot move a white channel off
        /// white-only mode.
        /// </summary>
        public override ERGBPlusLogicHandling Mode { get => base.Mode; set { } }
    }
}
