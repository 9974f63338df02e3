/*
 * Pairs a binding id with its property values, read from requests and written to change responses.
 */
using System.Collections.Generic;

namespace WebBinding
{
    internal class ServerBindingValuesRespose
    {
        public string BindingId { get; set; }
        public List<ServerPropertyValueRespose> PropertiesValues { get; set; }
    }
}
