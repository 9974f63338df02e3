/*
 * Tracks one server property for the client by binding a WPF dependency property to a path on a
 * root object and counting changes, so updates the client has not yet acknowledged can be
 * detected. For collection properties it listens to INotifyCollectionChanged and, as the element
 * count changes, asks the root BindingsHandler to add or remove handler trees for each indexed
 * element path. SetCurrentValue writes client values back through the binding, first creating
 * missing intermediate objects along the server path when the current value is null. Reads and
 * writes from other threads are marshalled onto the object's Dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Reflection;
using System.Windows.Threading;

namespace WebBinding
{
    public class PropertyBindingHandler : DependencyObject, IDisposable
    {
        /// <summary>
        /// Binding target for the server property; every change of its effective value runs
        /// OnCurrentValueChanged.
        /// </summary>
        public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue",
                                                                            typeof (object),
                                                                            typeof (PropertyBindingHandler),
                                                                            new UIPropertyMetadata(null, OnCurrentValueChanged));

        /// <summary>
        /// ChangeCounter starts at 1 and ClientChangeCounter at 0, so a new handler reports
        /// HasUpdatedValue and its first value gets sent. The binding is applied last because
        /// applying it can raise the change callback at once, and that callback reads _mapping and
        /// the path properties.
        /// </summary>
        public PropertyBindingHandler(BindingsHandler rootBindingsHandler, BindingMapping mapping, object rootObject,
            string serverPropertyPath, string clientPropertyPath)
        {
            _rootBindingsHandler = rootBindingsHandler;
            _mapping = mapping;
            _rootObject = rootObject;
            ServerPropertyPath = serverPropertyPath;
            ClientPropertyPath = clientPropertyPath;
            ChangeCounter = 1;
            ClientChangeCounter = 0;

            CollectionElementsCount = 0;

            _propertyBinding = new Binding
                                   {
                                       Source = rootObject,
                                       Path = new PropertyPath(serverPropertyPath),
                                       Mode = BindingMappingModeToBindingMode(mapping.RootMapping.MappingMode)
                                   };

            BindingOperations.SetBinding(this, CurrentValueProperty, _propertyBinding);
        }

        /// <summary>
        /// Any mode other than TwoWay or OneWayToSource is bound OneWay.
        /// </summary>
        private BindingMode BindingMappingModeToBindingMode(BindingMappingMode bmm)
        {
            if (bmm == BindingMappingMode.TwoWay)
            {
                return BindingMode.TwoWay;
            }
            else
                if (bmm == BindingMappingMode.OneWayToSource)
                {
                    return BindingMode.OneWayToSource;
                }
            return BindingMode.OneWay;
        }

        public string ClientPropertyPath { get; set; }

        public string ServerPropertyPath { get; set; }

        public uint ChangeCounter { get; set; }
        public uint ClientChangeCounter { get; set; }

        /// <summary>
        /// True while the client has not acknowledged the latest ChangeCounter; this class never
        /// writes ClientChangeCounter after construction.
        /// </summary>
        public bool HasUpdatedValue
        {
            get { return (ChangeCounter != ClientChangeCounter); }
        }

        public bool IsCollection
        {
            get { return _mapping.RootMapping.IsCollection; }
        }

        /// <summary>
        /// Number of indexed elements for which handler trees currently exist.
        /// </summary>
        public uint CollectionElementsCount { get; private set; }

        protected object CurrentValue
        {
            get { return GetValue(CurrentValueProperty); }
            set { SetValue(CurrentValueProperty, value); }
        }

        /// <summary>
        /// For collections, moves the CollectionChanged subscription from the old instance to the
        /// new one, then recounts and adds or removes element handlers. ChangeCounter is bumped
        /// here on every change, and ApplyNewCollectionCount bumps it again when the count differs,
        /// so a swap from 2 items to 3 raises it by two. Subscribers get the old and new values.
        /// </summary>
        private static void OnCurrentValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var handler = o as PropertyBindingHandler;
            if (handler == null)
            {
                return;
            }

            if (handler.IsCollection)
            {
                var oldCollection = e.OldValue as INotifyCollectionChanged;
                if (oldCollection != null)
                {
                    oldCollection.CollectionChanged -= handler.OnCollectionChanged;
                }

                var newCollection = e.NewValue as INotifyCollectionChanged;
                if (newCollection != null)
                {
                    newCollection.CollectionChanged += handler.OnCollectionChanged;
                }

                var newCount = handler.GetEnumerableCount(e.NewValue as IEnumerable);
                handler.ApplyNewCollectionCount(newCount);
            }

            handler.ChangeCounter++;

            var handlers = handler.CurrentValueChanged;
            if (handlers != null)
            {
                var args = new ValueChangedEventArgs
                               {
                                   OldValue = e.OldValue,
                                   NewValue = e.NewValue
                               };
                handlers(handler, args);
            }
        }

        public event EventHandler<ValueChangedEventArgs> CurrentValueChanged;

        /// <summary>
        /// The count comes from enumerating the sender, not from the event args. Subscribers
        /// receive old and new counts, not values. When the collection is changed off the
        /// dispatcher thread, the handler trees are updated on that thread, but the event is posted
        /// asynchronously with BeginInvoke.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            uint newCount = GetEnumerableCount(sender as IEnumerable);
            uint oldCount = CollectionElementsCount;
            ApplyNewCollectionCount(newCount);

            var handler = CurrentValueChanged;
            if (handler != null)
            {
                var args = new ValueChangedEventArgs { OldValue = oldCount, NewValue = newCount };
                if (CheckAccess())
                {
                    handler(this, args);
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => handler(this, args)));
                }
            }
        }

        private void ApplyNewCollectionCount(uint newCount)
        {
            // UpdateCollectionElementsBindings must see the old count before it is overwritten.
            if (CollectionElementsCount != newCount)
            {
                UpdateCollectionElementsBindings(CollectionElementsCount, newCount);
                CollectionElementsCount = newCount;
                ChangeCounter++;
            }
        }

        /// <summary>
        /// Example: going from 2 to 5 adds indices 2, 3 and 4, and going from 5 to 2 removes
        /// indices 2, 3 and 4.
        /// </summary>
        private void UpdateCollectionElementsBindings(uint oldCount, uint newCount)
        {
            if (oldCount < newCount)
            {
                for (var i = oldCount; i < newCount; ++i)
                {
                    AddCollectionElementBindings(i);
                }
            }
            else
                if (oldCount > newCount)
                {
                    for (var i = newCount; i < oldCount; ++i)
                    {
                        RemoveCollectionElementBindings(i);
                    }
                }
        }

        /// <summary>
        /// For client path "Items" and index 3 this builds "Items[3]" on both sides. Without
        /// element mappings, a blank mapping with the same mode binds the element value itself.
        /// </summary>
        private void AddCollectionElementBindings(uint elementInx)
        {
            var clientPropertyPath = string.Format("{0}[{1}]", ClientPropertyPath, elementInx);
            var serverPropertyPath = string.Format("{0}[{1}]", ServerPropertyPath, elementInx);
            if (_mapping.HasCollectionElementMapping)
            {
                foreach (var subElemMapping in _mapping.CollectionElementMapping)
                {
                    _rootBindingsHandler.AddPropertiesHandlers(_rootObject, subElemMapping, serverPropertyPath, clientPropertyPath);
                }
            }
            else
            {
                _rootBindingsHandler.AddPropertiesHandlers(_rootObject, BindingMapping.FromPropertyMapping(string.Empty, string.Empty, _mapping.RootMapping.MappingMode),
                    serverPropertyPath, clientPropertyPath);
            }
        }

        /// <summary>
        /// Handler trees are removed by client path only, taking the whole tree rooted at the
        /// indexed path.
        /// </summary>
        private void RemoveCollectionElementBindings(uint elementInx)
        {
            string compleetClientPropertyPath = String.Format("{0}[{1}]", ClientPropertyPath, elementInx);
            _rootBindingsHandler.RemovePropertyBindingHandlersTree(compleetClientPropertyPath);
        }

        /// <summary>
        /// Counts by full enumeration, so this costs O(n) per call; a null sequence counts as 0.
        /// </summary>
        private uint GetEnumerableCount(IEnumerable ie)
        {
            if (ie == null)
            {
                return 0;
            }
            uint count = 0;
            foreach (var o in ie)
            {
                ++count;
            }

            return count;
        }

        /// <summary>
        /// Dependency property values must be read on the owning thread; Invoke is synchronous, so
        /// res is assigned before it is returned.
        /// </summary>
        public object GetCurrentValue()
        {
            object res = null;
            if (CheckAccess())
            {
                res = CurrentValue;
            }
            else
            {
                Dispatcher.Invoke(new Action(() => res = CurrentValue));
            }
            return res;
        }

        /// <summary>
        /// Values are compared by reference, so a boxed number equal in value is still written. A
        /// null current value triggers path validation, which may create missing intermediate
        /// objects so the binding can resolve before the write; its result is ignored.
        /// </summary>
        public void SetCurrentValue(object value)
        {
            object currentValue = GetCurrentValue();
            if (currentValue == value)
            {
                return;
            }

            if (currentValue == null)
            {
                ValidatePropertyPath();
            }

            if (CheckAccess())
            {
                CurrentValue = value;
            }
            else
            {
                Dispatcher.Invoke(new Action(() => CurrentValue = value));
            }
        }

        /// <summary>
        /// Returns false when there is no binding source or the server path is empty; otherwise
        /// walks the dot-separated segments from the source.
        /// </summary>
        private bool ValidatePropertyPath()
        {
            object rootObject = _propertyBinding.Source;
            string subPropertyPath = ServerPropertyPath;
            if (rootObject == null || string.IsNullOrEmpty(subPropertyPath))
            {
                return false;
            }

            string[] subPropertyPathes = subPropertyPath.Split('.');
            return ValidateSubPropertyPath(rootObject, subPropertyPathes, 0);
        }

        /// <summary>
        /// A segment such as "Items[2]" splits on brackets into "Items", "2" and "", so the indices
        /// are [2]; "Grid[1][3]" gives [1,3], and a non-numeric index parses as 0. A null property
        /// value is replaced by a new instance of the declared type when the segment is indexed or
        /// more segments follow. Returns true once the last segment is reached.
        /// </summary>
        private bool ValidateSubPropertyPath(object owner, string[] subPropertyPathes, int subPropertyIndex)
        {
            if (owner == null || subPropertyIndex >= subPropertyPathes.Length)
            {
                return false;
            }
            bool res = false;
            string subProperty = subPropertyPathes[subPropertyIndex];
            string[] propertyParts = subProperty.Split(new[] { '[', ']' });
            var partsCount = propertyParts.Length;
            if (partsCount > 0)
            {
                PropertyInfo pi = owner.GetType().GetProperty(propertyParts[0]);
                if ((null != pi) && (pi.GetGetMethod() != null))
                {
                    var collectionElementsIndices = propertyParts.Skip(1).Where(p => !string.IsNullOrEmpty(p)).Select(
                        p =>
                            {
                                var col = 0;
                                int.TryParse(p, out col);
                                return col;
                            }).ToArray();
                    bool currentSubPropertyIsCollection = collectionElementsIndices.Length > 0;
                    bool currentSubPropertyIsLastInPath = subPropertyIndex == (subPropertyPathes.Length - 1);

                    bool currentObjectIsClonedFromGetter = false;
                    object currentObject = pi.GetValue(owner, null);
                    if (currentObject == null)
                    {
                        if (currentSubPropertyIsCollection || !currentSubPropertyIsLastInPath)
                        {
                            // create empty object
                            currentObject = CreateObject(pi.PropertyType);
                            currentObjectIsClonedFromGetter = true;
                        }
                    }

                    if (currentSubPropertyIsCollection)
                    {
                        res = ValidateCollectionElementPath(currentObject, subPropertyPathes, subPropertyIndex, collectionElementsIndices, 0);
                    }
                    else
                    {
                        res = currentSubPropertyIsLastInPath || ValidateSubPropertyPath(currentObject, subPropertyPathes, subPropertyIndex + 1);
                    }

                    // Without a setter the created object is used only for this walk and then
                    // dropped.
                    if (currentObjectIsClonedFromGetter && (pi.GetSetMethod() != null))
                    {
                        // set cloned instance so it will be validated next time
                        pi.SetValue(owner, currentObject, null);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Does not add elements: the owner must be an IList and the index must already be below
        /// Count. Several indices walk nested lists in turn. A null element is replaced by a new
        /// instance of the list's element type only when more path follows.
        /// </summary>
        private bool ValidateCollectionElementPath(object ownerCollection, string[] subPropertyPathes, int subPropertyIndex,
            int[] collectionElementsIndices, int collectionElementsIndicesIndex)
        {
            var colObj = ownerCollection as IList;
            var collectionElementIndex = collectionElementsIndices[collectionElementsIndicesIndex];
            bool res = false;
            if ((colObj != null) && (collectionElementIndex < colObj.Count))
            {
                bool currentSubPropertyIsLastInPath = subPropertyIndex == (subPropertyPathes.Length - 1);
                bool curCollectionIsLastInElementsIndicesPath = collectionElementsIndicesIndex == collectionElementsIndices.Length - 1;

                var elemObject = colObj[collectionElementIndex];
                bool elemObjectIsClone = false;
                if (elemObject == null)
                {
                    if (!curCollectionIsLastInElementsIndicesPath
                        || !currentSubPropertyIsLastInPath)
                    {
                        var elemType = GetElementType(colObj.GetType());
                        if (elemType != null)
                        {
                            elemObject = CreateObject(elemType);
                            elemObjectIsClone = true;
                        }
                    }
                }

                if (!curCollectionIsLastInElementsIndicesPath)
                {
                    res = ValidateCollectionElementPath(elemObject, subPropertyPathes, subPropertyIndex,
                        collectionElementsIndices, collectionElementsIndicesIndex + 1);
                }
                else
                {
                    res = currentSubPropertyIsLastInPath 
                        || ValidateSubPropertyPath(elemObject, subPropertyPathes, subPropertyIndex + 1);
                }

                if (elemObjectIsClone)
                {
                    // set cloned instance so it will be validated next time
                    colObj[collectionElementIndex] = elemObject;
                }
            }
            return res;
        }

        /// <summary>
        /// Null becomes an empty string; any other value uses its ToString.
        /// </summary>
        public string GetCurrentValueString()
        {
            object value = GetCurrentValue();
            if (value == null)
            {
                return string.Empty;
            }
            return value.ToString();
        }

        /// <summary>
        /// Resizes the bound list to the client's count, measured against CollectionElementsCount
        /// rather than the list's Count. Example: going from 5 to 2 removes at index 2 three times,
        /// and growing adds new element instances at the end. The final ApplyNewCollectionCount
        /// records the count for lists that raise no events; observable lists will already have
        /// updated it through OnCollectionChanged.
        /// </summary>
        public void SetCurrentCollectionElementsCount(uint newCount)
        {
            var collection = GetCurrentValue() as IList;
            if (collection == null)
            {
                return;
            }
            var oldCount = CollectionElementsCount;
            if (oldCount > newCount)
            {
                var elementsToRemoveCount = oldCount - newCount;
                for (uint i = 0; i < elementsToRemoveCount; ++i)
                {
                    collection.RemoveAt((int)newCount);
                }
            }
            if (newCount > oldCount)
            {
                var collElementType = GetElementType(collection.GetType());
                if (collElementType != null)
                {
                    var elementsToAddCount = newCount - oldCount;
                    for (uint i = 0; i < elementsToAddCount; ++i)
                    {
                        var elemObj = CreateObject(collElementType);
                        collection.Add(elemObj);
                    }
                }
            }

            ApplyNewCollectionCount(newCount);
        }

        /// <summary>
        /// Tries the parameterless constructor first, then each public constructor with every
        /// argument null; the first success wins, and null is returned when none succeeds.
        /// </summary>
        private object CreateObject(Type t)
        {
            object res = null;
            try
            {
                res = Activator.CreateInstance(t);
            }
            catch (Exception)
            {
                ConstructorInfo[] cis = t.GetConstructors();
                foreach (var ci in cis)
                {
                    var parObjs = new object[ci.GetParameters().Count()];
                    try
                    {
                        res = Activator.CreateInstance(t, parObjs);
                    }
                    catch (Exception)
                    {
                    }
                    if (res != null)
                    {
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Same rules as BindingMapping.GetElementType, applied here to runtime list types.
        /// </summary>
        private Type GetElementType(Type containerType)
        {
            Type res = null;
            if (containerType.HasElementType)
            {
                res = containerType.GetElementType();
            }
            if (containerType.IsGenericType)
            {
                Type[] ts = containerType.GetGenericArguments();
                if (ts.Length == 1)
                {
                    res = ts[0];
                }
            }
            return res;
        }

        /// <summary>
        /// Collections report their element count as text, other properties their value string. The
        /// included ChangeCounter lets the client acknowledge this exact version.
        /// </summary>
        public ServerPropertyValueRespose GetUpdatedValueResponse()
        {
            var res = new ServerPropertyValueRespose
                          {
                              SubPropertyPath = ClientPropertyPath,
                              ChangeCounter = ChangeCounter,
                              NewValue = IsCollection ? CollectionElementsCount.ToString() : GetCurrentValueString(),
                              IsCollection = IsCollection
                          };
            return res;
        }

        /// <summary>
        /// Clearing the binding returns CurrentValue to its default null, which runs
        /// OnCurrentValueChanged; for collections that callback detaches the listener and removes
        /// element handlers by applying a count of 0.
        /// </summary>
        public void Dispose()
        {
            BindingOperations.ClearBinding(this, CurrentValueProperty);
            if (IsCollection)
            {
                var collection = GetCurrentValue() as INotifyCollectionChanged;
                if (collection != null)
                {
                    collection.CollectionChanged -= OnCollectionChanged;
                }
            }
        }

        /// <summary>
        /// Owner asked to add and remove element handler trees as the collection count changes.
        /// </summary>
        private BindingsHandler _rootBindingsHandler;
        private BindingMapping _mapping;
        private object _rootObject;
        /// <summary>
        /// Kept so path validation can start from the binding's Source.
        /// </summary>
        private Binding _propertyBinding;
    }
}
