using System;
using System.Collections.Generic;
using System.Linq;

namespace WebBinding
{
    public enum BindingMappingMode
    {
        None,
        OneWay,
        OneWayToSource,
        TwoWay
    }

    /// <summary>
    /// Represents the server side of one client-server binding of a page:
    /// the property binding handlers of its mapping, keyed by client property path.
    /// </summary>
    public class BindingsHandler : IDisposable
    {
        #region Fields

        private readonly Dictionary<string, PropertyBindingHandler> _propertiesHandlers;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BindingsHandler"/> class.
        /// </summary>
        /// <param name="serverObject">The server object.</param>
        /// <param name="objectBindingMapping">The object binding mapping.</param>
        public BindingsHandler(object serverObject, BindingMapping objectBindingMapping)
        {
            _propertiesHandlers = new Dictionary<string, PropertyBindingHandler>();
            AddPropertiesHandlers(serverObject, objectBindingMapping, string.Empty, string.Empty);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the binding id.
        /// </summary>
        /// <value>
        /// The binding id.
        /// </value>
        public string BindingId { get; set; }

        /// <summary>
        /// Gets a value indicating whether a bound property has a value that the client hasn't got yet.
        /// </summary>
        /// <value>
        /// <c>true</c> if a bound property has an updated value; otherwise, <c>false</c>.
        /// </value>
        public bool HasUpdatedValue
        {
            get { return GetPropertiesHandlers().Any(h => h.HasUpdatedValue); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the value of a bound property has changed.
        /// </summary>
        public event EventHandler<PropertyValueChangedEventArgs> PropertyValueChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Adds the property binding handlers of a mapping tree.
        /// </summary>
        /// <param name="rootObject">The root server object.</param>
        /// <param name="mapping">The binding mapping.</param>
        /// <param name="serverPropertyPath">The server property path that the mapping's path is under.</param>
        /// <param name="clientPropertyPath">The client property path that the mapping's path is under.</param>
        public void AddPropertiesHandlers(object rootObject, BindingMapping mapping, string serverPropertyPath, string clientPropertyPath)
        {
            string serverPath = JoinPropertyPath(serverPropertyPath, mapping.RootMapping.ServerPropertyPath);
            string clientPath = JoinPropertyPath(clientPropertyPath, mapping.RootMapping.ClientPropertyPath);

            if (!string.IsNullOrEmpty(clientPath))
            {
                PropertyBindingHandler handler = new PropertyBindingHandler(this, mapping, rootObject, serverPath, clientPath);
                handler.CurrentValueChanged += OnCurrentValueChanged;
                lock (_propertiesHandlers)
                {
                    _propertiesHandlers[clientPath] = handler;
                }
            }

            foreach (BindingMapping subMapping in mapping.SubPropertiesMapping)
            {
                AddPropertiesHandlers(rootObject, subMapping, serverPath, clientPath);
            }
        }

        /// <summary>
        /// Removes and disposes the property binding handler of a client property path and the handlers under it.
        /// </summary>
        /// <param name="clientPropertyPath">The client property path.</param>
        public void RemovePropertyBindingHandlersTree(string clientPropertyPath)
        {
            string[] treePathes;
            lock (_propertiesHandlers)
            {
                treePathes = _propertiesHandlers.Keys.Where(p => p == clientPropertyPath
                    || p.StartsWith(clientPropertyPath + ".") || p.StartsWith(clientPropertyPath + "[")).ToArray();
            }

            foreach (string path in treePathes)
            {
                PropertyBindingHandler handler;
                lock (_propertiesHandlers)
                {
                    if (!_propertiesHandlers.TryGetValue(path, out handler))
                    {
                        continue;
                    }
                    _propertiesHandlers.Remove(path);
                }
                handler.CurrentValueChanged -= OnCurrentValueChanged;
                handler.Dispose();
            }
        }

        /// <summary>
        /// Sets the value of the bound property at a client property path.
        /// </summary>
        /// <param name="propertyPath">The client property path.</param>
        /// <param name="newValue">The new value.</param>
        public void SetCurrentValue(string propertyPath, string newValue)
        {
            PropertyBindingHandler handler = GetPropertyHandler(propertyPath);
            if (handler != null)
            {
                handler.SetCurrentValue(newValue);
            }
        }

        /// <summary>
        /// Sets the elements count of the bound collection at a client property path.
        /// </summary>
        /// <param name="propertyPath">The client property path.</param>
        /// <param name="newCount">The new elements count.</param>
        public void SetCurrentCollectionElementsCount(string propertyPath, uint newCount)
        {
            PropertyBindingHandler handler = GetPropertyHandler(propertyPath);
            if (handler != null)
            {
                handler.SetCurrentCollectionElementsCount(newCount);
            }
        }

        /// <summary>
        /// Updates the change counters that the client has acknowledged.
        /// </summary>
        /// <param name="values">The values that the client has got.</param>
        public void UpdateClientCounters(List<ServerPropertyValueRespose> values)
        {
            foreach (ServerPropertyValueRespose value in values)
            {
                PropertyBindingHandler handler = GetPropertyHandler(value.SubPropertyPath);
                if (handler != null)
                {
                    handler.ClientChangeCounter = value.ChangeCounter;
                }
            }
        }

        /// <summary>
        /// Gets the responses of the bound properties which have an updated value.
        /// </summary>
        /// <returns>The responses of the updated values.</returns>
        public List<ServerPropertyValueRespose> GetUpdatedValuesResponses()
        {
            return GetPropertiesHandlers().Where(h => h.HasUpdatedValue).Select(h => h.GetUpdatedValueResponse()).ToList();
        }

        private PropertyBindingHandler GetPropertyHandler(string clientPropertyPath)
        {
            PropertyBindingHandler handler;
            lock (_propertiesHandlers)
            {
                _propertiesHandlers.TryGetValue(clientPropertyPath ?? string.Empty, out handler);
            }
            return handler;
        }

        private PropertyBindingHandler[] GetPropertiesHandlers()
        {
            lock (_propertiesHandlers)
            {
                return _propertiesHandlers.Values.ToArray();
            }
        }

        private void OnCurrentValueChanged(object sender, ValueChangedEventArgs e)
        {
            EventHandler<PropertyValueChangedEventArgs> propertyValueChanged = PropertyValueChanged;
            if (propertyValueChanged != null)
            {
                propertyValueChanged(this, new PropertyValueChangedEventArgs());
            }
        }

        private static string JoinPropertyPath(string basePath, string subPath)
        {
            if (string.IsNullOrEmpty(subPath))
            {
                return basePath;
            }
            return string.IsNullOrEmpty(basePath) ? subPath : basePath + "." + subPath;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the property binding handlers.
        /// </summary>
        public void Dispose()
        {
            foreach (PropertyBindingHandler handler in GetPropertiesHandlers())
            {
                handler.CurrentValueChanged -= OnCurrentValueChanged;
                handler.Dispose();
            }
        }

        #endregion
    }
}
