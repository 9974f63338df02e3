namespace WebBinding
{
    /// <summary>
    /// Represents a server response for a property value request.
    /// </summary>
    public class ServerPropertyValueRespose
    {
        /// <summary>
        /// Gets or sets the sub-property path.
        /// </summary>
        /// <value>
        /// The sub-property path.
        /// </value>
        public string SubPropertyPath { get; set; }

        /// <summary>
        /// Gets or sets the new value.
        /// </summary>
        /// <value>
        /// The new value
        /// </value>
        public string NewValue { get; set; }

        /// <summary>
        /// Gets or sets the values change counter.
        /// </summary>
        /// <value>
        /// The values change counter.
        /// </value>
        public uint ChangeCounter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property value is a collection.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the property value is a collection
        ///   or <c>false</c> otherwise.
        /// </value>
        public bool IsCollection { get; set; }
    }
}
