using System.Collections.Generic;

namespace WebBinding
{
    /// <summary>
    /// Represents a properties values notification data.
    /// </summary>
    public class PropertiesValuesNotificationData
    {
        /// <summary>
        /// Gets or sets the binding id.
        /// </summary>
        /// <value>
        /// The binding id.
        /// </value>
        public string BindingId { get; set; }

        /// <summary>
        /// Gets or sets the properties notifications.
        /// </summary>
        /// <value>
        /// The properties notifications.
        /// </value>
        public List<PropertyValueData> PropertiesNotifications { get; set; }
    }
}
