/*
 * Picks the color handler node for a channel name. The three RGB white names and the known white
 * channel, compared with EqualsIgnoreCase, get a white-only handler whose Mode setter ignores
 * changes. Any other name gets a plain custom color handler.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    internal static class CustomColorHandlerFactory
    {
        public static CustomColorHandlerNode CreateHandler(string channelName)
        {
            if (
               LumosLIB.Tools.LumosTools.EqualsIgnoreCase(LumosLIB.Kernel.ColorConstants.RGB_COLD_WHITE_NAME, channelName, true) ||
               LumosLIB.Tools.LumosTools.EqualsIgnoreCase(LumosLIB.Kernel.ColorConstants.RGB_WARM_WHITE_NAME, channelName, true) ||
               LumosLIB.Tools.LumosTools.EqualsIgnoreCase(LumosLIB.Kernel.ColorConstants.RGB_NATURAL_WHITE_NAME, channelName, true) ||
               LumosLIB.Tools.LumosTools.EqualsIgnoreCase(LumosLIB.Kernel.ColorConstants.KnownColorChannels.WHITE, channelName, true)
               )
            {
                // getDefaultInstance constructs a new node, so each call returns a separate
                // instance.
                return SomeWhiteColorHandlerNode.getDefaultInstance();
            }

            return CustomColorHandlerNode.getDefaultInstance();
        }
    }
}
