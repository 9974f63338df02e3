/*
 * Data holder pairing a property path with a new element count and property value notifications.
 */
using System.Collections.Generic;

namespace WebBinding
{
    public class CollectionValuesData
    {
        public string PropertyPath { get; set; }
        public uint NewCount { get; set; }

        public List<PropertyValueData> PropertiesNotifications { get; set; }
    }
}
