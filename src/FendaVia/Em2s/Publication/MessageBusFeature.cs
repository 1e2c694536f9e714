namespace FendaVia.Em2s.Publication
{
    /// <summary>
    /// Provides valid feature names.
    /// </summary>
    internal enum MessageBusFeature
    {
        /// <summary>
        /// Indicates a feature to enable the message bus.
        /// </summary>
        MessageBus
    }
}
