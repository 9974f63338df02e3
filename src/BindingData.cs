namespace WebBinding
{
    /// <summary>
    /// Represents a binding data.
    /// </summary>
    public class BindingData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BindingData"/> class.
        /// </summary>
        /// <param name="bindingId">The binding id.</param>
        /// <param name="clientObjectString">The client object string.</param>
        /// <param name="serverObject">The server object.</param>
        /// <param name="objectBindingMapping">The object binding mapping.</param>
        public BindingData(string bindingId, string clientObjectString, object serverObject, BindingMapping objectBindingMapping)
        {
            BindingId = bindingId;
            ClientObjectString = clientObjectString;
            ServerObject = serverObject;
            ObjectBindingMapping = objectBindingMapping;
        }

        /// <summary>
        /// Gets or sets the binding id.
        /// </summary>
        /// <value>The binding id.</value>
        public string BindingId { get; set; }

        /// <summary>
        /// Gets or sets the client object string.
        /// </summary>
        /// <value>The client object string.</value>
        public string ClientObjectString { get; set; }

        /// <summary>
        /// Gets or sets the server object.
        /// </summary>
        /// <value>The server object.</value>
        public object ServerObject { get; set; }

        /// <summary>
        /// Gets or sets the object binding mapping.
        /// </summary>
        /// <value>The object binding mapping.</value>
        public BindingMapping ObjectBindingMapping { get; set; }
    }
}
