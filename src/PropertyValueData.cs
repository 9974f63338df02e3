namespace WebBinding
{
    /// <summary>
    /// Represents a client property value notification.
    /// </summary>
    public class PropertyValueData
    {
        /// <summary>
        /// Gets or sets the client property path.
        /// </summary>
        /// <value>
        /// The client property path.
        /// </value>
        public string PropertyPath { get; set; }

        /// <summary>
        /// Gets or sets the new value.
        /// </summary>
        /// <value>
        /// The new value.
        /// </value>
        public string NewValue { get; set; }
    }
}
