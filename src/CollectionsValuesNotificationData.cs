using System.Collections.Generic;

namespace WebBinding
{
    /// <summary>
    /// Represents a collections values notification data.
    /// </summary>
    public class CollectionsValuesNotificationData
    {
        /// <summary>
        /// Gets or sets the binding id.
        /// </summary>
        /// <value>
        /// The binding id.
        /// </value>
        public string BindingId { get; set; }

        /// <summary>
        /// Gets or sets the collections notifications.
        /// </summary>
        /// <value>
        /// The collections notifications.
        /// </value>
        public List<CollectionValuesData> CollectionsNotifications { get; set; }
    }
}
