/*
 * Builds a tree of binding mappings in which each node holds a root PropertyMapping plus two child
 * lists, one for sub-properties and one for collection elements. FromType walks a server type by
 * reflection and keeps only properties carrying WebBoundAttribute. It recurses into each
 * property's type, or into the element type for collections, and a per-property budget limits how
 * many times one property may be expanded along a branch. ToClientBindingMappingObjectString
 * writes the tree as an object literal with PP, SPM, CEM and IC keys, first expanding dotted
 * client paths into nested nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Reflection;

namespace WebBinding
{
    public class BindingMapping
    {
        public BindingMapping()
        {
        }

        public BindingMapping(PropertyMapping rootPropertyMapping)
        {
            _rootMapping = rootPropertyMapping;
        }

        public PropertyMapping RootMapping
        {
            // There is no setter, so FromPropertyMapping's nested `RootMapping = { ... }`
            // initializer assigns into the instance this getter creates on first access.
            get { return _rootMapping ?? (_rootMapping = new PropertyMapping()); }
        }

        public List<BindingMapping> SubPropertiesMapping
        {
            get { return _subPropertiesMapping ?? (_subPropertiesMapping = new List<BindingMapping>()); }
        }

        public bool HasSubPropertiesMapping
        {
            // Reads the field rather than the property, so asking never allocates an empty list;
            // null and empty both count as having no children.
            get { return (_subPropertiesMapping != null) && (_subPropertiesMapping.Count != 0); }
        }

        public List<BindingMapping> CollectionElementMapping
        {
            get { return _collectionElementMapping ?? (_collectionElementMapping = new List<BindingMapping>()); }
        }

        public bool HasCollectionElementMapping
        {
            get { return (_collectionElementMapping != null) && (_collectionElementMapping.Count != 0); }
        }

        /// <summary>
        /// Produces a single node with no children; every mapping created this way is TwoWay unless
        /// a mode is passed.
        /// </summary>
        public static BindingMapping FromPropertyMapping(string clientPropertyName, string serverPropertyPath,
            BindingMappingMode mappingMode = BindingMappingMode.TwoWay)
        {
            var bm = new BindingMapping()
                         {
                             RootMapping =
                                 {
                                     ClientPropertyPath = clientPropertyName, 
                                     ServerPropertyPath = serverPropertyPath, 
                                     MappingMode = mappingMode
                                 }
                         };
            return bm;
        }

        /// <summary>
        /// Only SubPropertiesMapping of the returned node is filled; its RootMapping stays empty.
        /// When discardInvalidMappings is false, a failing property ends the walk and its exception
        /// is rethrown wrapped with the type's full name.
        /// </summary>
        public static BindingMapping FromType(Type serverObjectType, bool discardInvalidMappings = false)
        {
            if (null == serverObjectType)
            {
                throw new ArgumentNullException("serverObjectType");
            }
            var bm = new BindingMapping();
            var propertiesRecursionLevel = new Dictionary<PropertyInfo, uint>();
            try
            {
                AddSubPropertiesMapping(serverObjectType, bm.SubPropertiesMapping, propertiesRecursionLevel, discardInvalidMappings);
            }
            catch (InvalidOperationException ioe)
            {
                var msg = string.Format("Binding cannot fully work for type '{0}'. See inner exception for more details.", serverObjectType.FullName);
                throw new InvalidOperationException(msg, ioe);
            }
            return bm;
        }
        
        /// <summary>
        /// Spends one unit of a property's expansion budget per call. The first time a property is
        /// seen, its budget is read from WebBoundAttribute.RecursionLevel, searching inherited
        /// attributes, or set to 0 when the attribute is absent. Example with RecursionLevel 2: the
        /// first call stores 2, drops it to 1 and returns true, the second drops it to 0 and
        /// returns true, and every later call returns false.
        /// </summary>
        private static bool IsPropertyWebBound(PropertyInfo pi, Dictionary<PropertyInfo, uint> propertiesRecursionLevel)
        {
            if (!propertiesRecursionLevel.ContainsKey(pi))
            {
                var boundAtt = pi.GetCustomAttributes(typeof (WebBoundAttribute), true).FirstOrDefault() as WebBoundAttribute;
                propertiesRecursionLevel[pi] = boundAtt == null ? 0 : boundAtt.RecursionLevel;
            }
            if (propertiesRecursionLevel[pi] > 0)
            {
                --propertiesRecursionLevel[pi];
                return true;
            }
            return false;
        }

        private static void AddSubPropertiesMapping(Type t, List<BindingMapping> dstMappingList, Dictionary<PropertyInfo, uint> basePropertiesRecursionLevel, bool discardInvalidMappings)
        {
            if ((t == null) || (dstMappingList == null) || (basePropertiesRecursionLevel == null))
            {
                return;
            }
            // Working on a copy means budget spent below this type reaches its descendants but not
            // the caller's other branches, which keep their own counts.
            var propertiesRecursionLevel = new Dictionary<PropertyInfo, uint>(basePropertiesRecursionLevel);
            // Where is lazy, so the predicate and its decrement run as foreach reaches each
            // property, before that property's children are expanded with the reduced budget.
            var props = t.GetProperties().Where(p => IsPropertyWebBound(p, propertiesRecursionLevel));
            foreach (var prop in props)
            {
                BindingMapping bm;
                try
                {
                    // PropertyMapping.FromProperty may reject a property with
                    // InvalidOperationException; the flag decides whether to skip it or abort the
                    // whole walk.
                    bm = new BindingMapping(PropertyMapping.FromProperty(prop));
                }
                catch (InvalidOperationException)
                {
                    if (discardInvalidMappings)
                    {
                        continue;
                    }
                    throw;
                }
                // Collection properties expand their element type into CollectionElementMapping,
                // while other properties expand their own type's bound properties into
                // SubPropertiesMapping.
                if (bm.RootMapping.IsCollection)
                {
                    var elemType = GetElementType(prop.PropertyType);
                    AddCollectionElementMapping(elemType, bm.CollectionElementMapping, propertiesRecursionLevel, discardInvalidMappings);
                }
                else
                {
                    AddSubPropertiesMapping(prop.PropertyType, bm.SubPropertiesMapping, propertiesRecursionLevel, discardInvalidMappings);
                }
                dstMappingList.Add(bm);
            }
        }

        /// <summary>
        /// Each nested collection level adds an unnamed node with IsCollection set, and the
        /// innermost non-collection type contributes its bound properties directly to the list.
        /// Example: List&lt;List&lt;Item&gt;&gt; gives one IC node whose CEM holds Item's mappings.
        /// A null element type is not a collection and is ignored by AddSubPropertiesMapping.
        /// </summary>
        private static void AddCollectionElementMapping(Type elemType, List<BindingMapping> dstMappingList, Dictionary<PropertyInfo, uint> propertiesRecursionLevel, 
            bool discardInvalidMappings)
        {
            if (IsCollection(elemType))
            {
                var bm = new BindingMapping();
                bm.RootMapping.IsCollection = true;
                var innerElemType = GetElementType(elemType);
                AddCollectionElementMapping(innerElemType, bm.CollectionElementMapping, propertiesRecursionLevel, discardInvalidMappings);
                dstMappingList.Add(bm);
            }
            else
            {
                AddSubPropertiesMapping(elemType, dstMappingList, propertiesRecursionLevel, discardInvalidMappings);
            }
        }

        /// <summary>
        /// String is excluded even though it implements IEnumerable, so text properties map as
        /// plain values.
        /// </summary>
        private static bool IsCollection(Type t)
        {
            if (t == null)
            {
                return false;
            }
            if (t == typeof(String))
            {
                return false;
            }
            var ints = t.GetInterfaces();
            if (ints.Contains(typeof(IEnumerable)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Arrays yield their element type, and a generic type with exactly one type argument
        /// yields that argument, which takes precedence. Anything else, such as
        /// Dictionary&lt;K,V&gt; or ArrayList, yields null.
        /// </summary>
        private static Type GetElementType(Type containerType)
        {
            Type res = null;
            if (containerType.HasElementType)
            {
                res = containerType.GetElementType();
            }
            if (containerType.IsGenericType)
            {
                var ts = containerType.GetGenericArguments();
                if (ts.Length == 1)
                {
                    res = ts[0];
                }
            }
            return res;
        }
        
        public string ToClientBindingMappingObjectString()
        {
            var res = new StringBuilder();
            AppendClientBindingMappingObjectString(res);
            return res.ToString();
        }

        /// <summary>
        /// A dotted client path such as "a.b" is rebuilt from last segment to first. The node for
        /// "b" takes this node's server path, mode, IsCollection flag and child lists (shared, not
        /// copied), and each earlier segment wraps the previous node as its only sub-property with
        /// an empty server path. So "a.b" serializes as {PP:"a",SPM:[{PP:"b",...}],...}.
        /// </summary>
        private void AppendClientBindingMappingObjectString(StringBuilder sb)
        {
            var propPath = RootMapping.ClientPropertyPath ?? string.Empty;
            var properties = propPath.Split('.');
            // This tests string length, not segment count, so a single name of two or more
            // characters also enters the loop; it then builds one equivalent copy of this node,
            // which serializes the same way.
            if (propPath.Length > 1)
            {
                var first = true;
                BindingMapping prevBm = null;
                for (var i = properties.Length - 1; i >= 0; --i)
                {
                    BindingMapping curBm;
                    if (first)
                    {
                        curBm = FromPropertyMapping(properties[i], RootMapping.ServerPropertyPath, RootMapping.MappingMode);
                        curBm.RootMapping.IsCollection = RootMapping.IsCollection;
                        if (HasSubPropertiesMapping)
                        {
                            SubPropertiesMapping.ForEach(p => curBm.SubPropertiesMapping.Add(p));
                        }
                        if (HasCollectionElementMapping)
                        {
                            CollectionElementMapping.ForEach(p => curBm.CollectionElementMapping.Add(p));
                        }
                        first = false;
                    }
                    else
                    {
                        curBm = FromPropertyMapping(properties[i], string.Empty, RootMapping.MappingMode);
                        curBm.SubPropertiesMapping.Add(prevBm);
                    }
                    prevBm = curBm;
                }
                if (prevBm != null)
                {
                    prevBm.AppendSimpleClientBindingMappingObjectString(sb);
                }
            }
            else
            {
                AppendSimpleClientBindingMappingObjectString(sb);
            }
        }

        /// <summary>
        /// Writes {PP:"path",SPM:[...],CEM:[...],IC:true|false}. Children go through
        /// AppendClientBindingMappingObjectString, so their dotted paths are expanded too, and a
        /// null client path produces PP:"".
        /// </summary>
        private void AppendSimpleClientBindingMappingObjectString(StringBuilder sb)
        {
            sb.Append("{PP:\"");
            sb.Append(RootMapping.ClientPropertyPath);
            sb.Append("\",SPM:[");
            if (HasSubPropertiesMapping)
            {
                var first = true;
                foreach (var bm in SubPropertiesMapping)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(',');
                    }
                    bm.AppendClientBindingMappingObjectString(sb);
                }
            }
            sb.Append("],CEM:[");
            if (HasCollectionElementMapping)
            {
                var first = true;
                foreach (var bm in CollectionElementMapping)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(',');
                    }
                    bm.AppendClientBindingMappingObjectString(sb);
                }
            }
            sb.Append("],IC:");
            sb.Append(RootMapping.IsCollection ? "true" : "false");
            sb.Append('}');
        }

        /// <summary>
        /// Backing fields for the lazy properties above; a null list means no children.
        /// </summary>
        private PropertyMapping _rootMapping;
        private List<BindingMapping> _subPropertiesMapping;
        private List<BindingMapping> _collectionElementMapping;
        
    }
}
