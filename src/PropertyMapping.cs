using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WebBinding
{
    /// <summary>
    /// Represents a property mapping between the client and server.
    /// </summary>
    public class PropertyMapping
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyMapping"/> class.
        /// </summary>
        public PropertyMapping()
        {
            // TwoWay is only the default. FromProperty always overwrites it.
            MappingMode = BindingMappingMode.TwoWay;
        }

        /// <summary>
        /// Gets or sets the client property path.
        /// </summary>
        /// <value>
        /// The client property path.
        /// </value>
        public string ClientPropertyPath { get; set; }

        /// <summary>
        /// Gets or sets the server property path.
        /// </summary>
        /// <value>
        /// The server property path.
        /// </value>
        public string ServerPropertyPath { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the mapped property is a collection type.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the mapped property is a collection type;
        ///   otherwise, <c>false</c>.
        /// </value>
        public bool IsCollection { get; set; }

        /// <summary>
        /// Gets or sets the property binding-mapping mode.
        /// </summary>
        /// <value>
        /// The property binding-mapping mode.
        /// </value>
        public BindingMappingMode MappingMode { get; set; }

        /// <summary>
        /// Initializes a new <see cref="PropertyMapping"/> from a given <see cref="PropertyInfo"/> object.
        /// </summary>
        /// <param name="pi">The <see cref="PropertyInfo"/> object to initialize from.</param>
        /// <returns>
        /// A new <see cref="PropertyMapping"/> initialized from the given <paramref name="pi"/>.
        /// </returns>
        public static PropertyMapping FromProperty(PropertyInfo pi)
        {
            if (pi == null)
            {
                // A null property gives a null mapping rather than an exception, so callers must
                // check the result.
                return null;
            }

            PropertyMapping pm = new PropertyMapping();

            // Inherited attributes are included, and only the first WebBoundAttribute found is
            // used.
            object []customAttributes = pi.GetCustomAttributes(typeof(WebBoundAttribute), true);
            WebBoundAttribute wba = customAttributes.FirstOrDefault() as WebBoundAttribute;

            pm.ServerPropertyPath = pi.Name;
            // Falls back to the CLR name when there is no attribute or ClientPropertyName is
            // empty. For example, "Title" with ClientPropertyName "title" maps server "Title" to
            // client "title".
            pm.ClientPropertyPath = wba != null && !String.IsNullOrEmpty(wba.ClientPropertyName) ? wba.ClientPropertyName : pi.Name;
            
            // An explicit IsCollection is honoured only when automatic detection is off. It is
            // validated first, so a type without IEnumerable fails here.
            if (wba != null && !wba.IndicateCollectionTypeAutomatically)
            {
                ValidateIsCollection(pi, wba);
                pm.IsCollection = wba.IsCollection;
            }
            else
            {
                // Automatic detection never marks a string as a collection.
                pm.IsCollection = IsCollectionType(pi.PropertyType);
            }

            if (wba != null && !wba.IndicateMappingModeAutomatically)
            {
                ValidateMappingMode(pi, wba);
                pm.MappingMode = wba.MappingMode;
            }
            else
            {
                // Specify a mapping mode that matches the property capabilities.
                pm.MappingMode = GetAppropriateMappingMode(pi);

                // Collections are suitable only for OneWay binding.
                if (pm.IsCollection && pi.PropertyType == typeof(string))
                {
                    // A string reaches here as a collection only when the attribute sets
                    // IsCollection explicitly, because IsCollectionType excludes string. Such a
                    // string is forced to OneWay.
                    pm.MappingMode = BindingMappingMode.OneWay;
                }
            }

            return pm;
        }

        /// <summary>
        /// Validates the mapping mode.
        /// </summary>
        /// <param name="pi">The <see cref="PropertyInfo"/> to validate its mapping-mode.</param>
        /// <param name="wba">The <see cref="WebBoundAttribute"/> specifies mapping-mode for the property.</param>
        private static void ValidateMappingMode(PropertyInfo pi, WebBoundAttribute wba)
        {
            string declaringTypeName = pi.DeclaringType != null ? pi.DeclaringType.FullName : string.Empty;

            // TwoWay and OneWay bindings should be supported
            // only if the property includes a getter.
            if (wba.MappingMode == BindingMappingMode.TwoWay ||
                wba.MappingMode == BindingMappingMode.OneWay)
            {
                // Non-public getters count here, so a property with a private getter passes this
                // check.
                if (pi.GetGetMethod(true) == null)
                {
                    string errMessage =
                        String.Format(
                            "A TwoWay or OneWay binding-mapping cannot work on the write-only property '{0}' of type '{1}'.",
                            pi.Name, declaringTypeName);
                    throw new InvalidOperationException(errMessage);
                }
            }

            // TwoWay and OneWayToSource bindings should be supported
            // only if the property includes a setter.
            if (wba.MappingMode == BindingMappingMode.TwoWay ||
                wba.MappingMode == BindingMappingMode.OneWayToSource)
            {
                // Only a public setter counts, so a property with a private setter is rejected for
                // TwoWay and OneWayToSource.
                if (pi.GetSetMethod() == null)
                {
                    string errMessage =
                        String.Format(
                            "A TwoWay or OneWayToSource binding-mapping cannot work on the read-only property '{0}' of type '{1}'.",
                            pi.Name, declaringTypeName);
                    throw new InvalidOperationException(errMessage);
                }
            }

            // If we consider the property as collection,
            // we shouldn't try to two way bind a collection
            // to string property, and one way to source bind
            // a string to collection property.
            if (!wba.IndicateCollectionTypeAutomatically && wba.IsCollection && pi.PropertyType == typeof(string))
            {
                // For example, a string marked IsCollection = true with
                // IndicateCollectionTypeAutomatically = false throws under the default TwoWay, but
                // OneWay passes.
                if (wba.MappingMode == BindingMappingMode.TwoWay ||
                    wba.MappingMode == BindingMappingMode.OneWayToSource)
                {
                    string errMessage =
                        String.Format(
                            "A TwoWay or OneWayToSource binding-mapping cannot work on the string property '{0}' of type '{1}', because it is treated as a collection.",
                            pi.Name, declaringTypeName);
                    throw new InvalidOperationException(errMessage);
                }
            }
        }

        /// <summary>
        /// Validates that a property can be considered as a collection mapping.
        /// </summary>
        /// <param name="pi">The <see cref="PropertyInfo"/> to validate its IsCollection attribute.</param>
        /// <param name="wba">The <see cref="WebBoundAttribute"/> specifies mapping-mode for the property.</param>
        private static void ValidateIsCollection(PropertyInfo pi, WebBoundAttribute wba)
        {
            string declaringTypeName = pi.DeclaringType != null ? pi.DeclaringType.FullName : string.Empty;
            
            if (wba.IsCollection)
            {
                Type[] interfaces = pi.PropertyType.GetInterfaces();
                // A string passes this check because it implements IEnumerable. That is what lets
                // a string be flagged as a collection explicitly.
                if (!interfaces.Contains(typeof(System.Collections.IEnumerable)))
                {
                    string errMessage =
                        String.Format(
                            "The property '{0}' of type '{1}' cannot be treated as a collection, bacause its type doesn't implement the IEnumerable interface.",
                            pi.Name, declaringTypeName);
                    throw new InvalidOperationException(errMessage);
                }
            }
        }
        /// <summary>
        /// Determines if a given <see cref="Type"/> is collection type.
        /// </summary>
        /// <param name="t">The <see cref="Type"/> to validate it.</param>
        /// <returns>
        /// <c>True</c>, if the given type is collection type; otherwise, <c>False</c>.
        /// </returns>
        private static bool IsCollectionType(Type t)
        {
            if (t == null)
            {
                return false;
            }

            // Excluded explicitly because string implements IEnumerable and would otherwise count
            // as a collection.
            if (t == typeof (string))
            {
                return false;
            }
            
            Type[] interfaces = t.GetInterfaces();
            // Any type with the non-generic IEnumerable counts, including arrays, lists and
            // dictionaries.
            if (interfaces.Contains(typeof(System.Collections.IEnumerable)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets an appropriate binding-mapping mode according
        /// to the property getter / setter capabilities.
        /// </summary>
        /// <param name="pi">The <see cref="PropertyInfo"/> to determine its mapping mode.</param>
        /// <returns>
        /// An appropriate <see cref="BindingMappingMode"/> for the mapping-mode
        /// attribute of the given property.
        /// </returns>
        private static BindingMappingMode GetAppropriateMappingMode(PropertyInfo pi)
        {
            BindingMappingMode mappingMode = BindingMappingMode.TwoWay;
            // Only public accessors count here. A public getter with a private setter gives
            // OneWay, and no public accessor at all gives None.
            bool hasGetter = pi.GetGetMethod() != null;
            bool hasSetter = pi.GetSetMethod() != null;
            
            if (!hasGetter || !hasSetter)
            {
                if (hasGetter)
                {
                    mappingMode = BindingMappingMode.OneWay;
                } else if (hasSetter)
                {
                    mappingMode = BindingMappingMode.OneWayToSource;
                } else
                {
                    mappingMode = BindingMappingMode.None;
                }
            }

            return mappingMode;
        }
    }
}
