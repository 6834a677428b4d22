namespace org.symefen.lumos.Kernel.Naming {
    /// <summary>
    /// Raised when a property of a lookupable object changes.
    /// </summary>
    public delegate void PropertyChangedEvent(object sender, PropertyChangedEventArgs args);
}
