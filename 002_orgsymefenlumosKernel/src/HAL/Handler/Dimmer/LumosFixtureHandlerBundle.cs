namespace org.symefen.lumos.Kernel.HAL.Handler.Dimmer
{
    /// <summary>
    /// Handlers that drive other fixtures instead of own DMX channels share this dependency.
    /// </summary>
    public static class LumosFixtureHandlerBundle
    {
        public const string DEFAULT_ID = "";
    }
}
