using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Windows;
using System.Windows.Resources;
using System.Security;
using System.Text.RegularExpressions;

namespace WebBinding
{
    /// <summary>
    /// Represents the binding definitions, used to configure the client-server binding.
    /// </summary>
    public abstract class BinderDefinitions
    {
        #region Fields

        private const string _originalBinderClientConstructorFunctionName = "_WebBindingBinderClient_";
        private static readonly Dictionary<string, string> _defaultVariablesReplacementValues;

        private UInt32 _bindingIdCounter;
        private List<BindingData> _bindings;

        #endregion
        
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BinderDefinitions"/> class.
        /// </summary>
        protected BinderDefinitions()
        {
            PageId = String.Empty;
            ApplicationRootContentUrl = "/";
            BinderClientObjectName = "__WB__";
            BinderClientConstructorFunctionName = _originalBinderClientConstructorFunctionName;
            CreateBoundObjectFunctionName = String.Empty;
            GetPageIdFunctionName = String.Empty;
            DefineRootObjectsIfNotExist = false;
            MinimizeClientScript = true;
            VariablesReplacementValues = new Dictionary<string, string>(_defaultVariablesReplacementValues);
            _bindingIdCounter = 0;
        }

        #endregion
        
        #region Static Fields
        
        static BinderDefinitions()
        {
            ResourcesLocker = new object();

            _defaultVariablesReplacementValues = new Dictionary<string, string>
                {
                    {"_bindingsObjectsIds_", "a1"},
                    {"_rootBindingObjects_", "a2"},
                    {"_objectsCreators_", "a3"},
                    {"_objectsPropertiesNames_", "a4"},
                    {"_pendingChangedPropertiesPathes_", "a5"},
                    {"_pendingChangedArraysPathes_", "a6"},
                    {"_notesReplacementsForSend_", "a7"},
                    {"_NoteReplacement_", "NR"},
                    {"_bindingId_", "b1"},
                    {"_rootObjId_", "b2"},
                    {"_propPath_", "b3"},
                    {"_propId_", "b4"},
                    {"_getBindingObjectId_", "f1"},
                    {"_getBindingObject_", "f2"},
                    {"_setBindingObject_", "f3"},
                    {"_retrieveObjectProperty_", "f4"},
                    {"_addPendingChangedPropertyPath_", "f5"},
                    {"_removePendingChangedPropertyPath_", "f6"},
                    {"_addPendingChangedArrayPath_", "f7"},
                    {"_removePendingChangedArrayPath_", "f8"},
                    {"_getBindingObjectsCreators_", "f9"},
                    {"_setObjectCreator_", "f0"},
                    {"_getObjectCreator_", "g1"},
                    {"_getObjectPropertiesNames_", "g2"},
                    {"_setObjectPropertiesNames_", "g3"},
                    {"_sendAjaxPost_", "g4"},
                    {"_sendPropertiesChangeNotification_", "g5"},
                    {"_sendArraysChangeNotification_", "g6"},
                    {"_getSubPropertiesPathes_", "g7"},
                    {"_isArray_", "g8"},
                    {"_createPropertyPathNotification_", "g9"},
                    {"_getFixedValueForSend_", "g0"},
                    {"_createEmptyArray_", "h1"},
                    {"_createEmptyObject_", "h2"},
                    {"_createObject_", "h3"},
                    {"_removeArrayIndicesNumbers_", "h4"},
                    {"_addCreatorsForArrayId_", "h5"},
                    {"_addCreatorForObjectId_", "h6"},
                    {"_addObjectsCreatorsAndProperties_", "h7"},
                    {"_addSubObjectsCreatorsAndProperties_", "h8"},
                    {"_addObjectPropertiesNames_", "h9"},
                    {"_getPropertyObject_", "h0"},
                    {"_getSubPropertyObject_", "i1"},
                    {"_createBoundObjectTree_", "i2"},
                    {"_bindRootPropertyTree_", "i3"},
                    {"_registerForChanges_", "i4"},
                    {"_requestServerChanges_", "i5"},
                    {"_handleServerChangesResult_", "i6"},
                    {"_applyServerChangesResponse_", "i7"},
                    {"_applyServerPropertyChange_", "i8"},
                    {"_applyServerCollectionChange_", "i9"}
                };
        }
        #endregion

        #region Properties

        #region Properties to configure the Binder

        /// <summary>
        /// Gets or sets the id of the page which the client-server binding is presented on.
        /// </summary>
        /// <value>
        /// The id of the page which the client-server binding is presented on.
        /// </value>
        public string PageId { get; set; }

        /// <summary>
        /// Gets or sets the application root content url.
        /// </summary>
        /// <value>
        /// The application root content url.
        /// </value>
        public string ApplicationRootContentUrl { get; set; }

        /// <summary>
        /// Gets or sets the name of the binder client object.
        /// </summary>
        /// <value>
        /// The name of the binder client object.
        /// </value>
        public string BinderClientObjectName { get; set; }

        /// <summary>
        /// Gets or sets the name of the binder client constructor function.
        /// </summary>
        /// <value>
        /// The name of the binder client constructor function.
        /// </value>
        public string BinderClientConstructorFunctionName { get; set; }

        /// <summary>
        /// Gets or sets the name of the create-bound-object function,
        /// which returns a bound object on the client.
        /// </summary>
        /// <value>
        /// The name of the create-bound-object function,
        /// which returns a bound object on the client.
        /// </value>
        public string CreateBoundObjectFunctionName { get; set; }

        /// <summary>
        /// Gets or sets the name of the get-page-id function,
        /// which returns the id of the page for binding.
        /// </summary>
        /// <value>
        /// The name of the get-page-id function,
        /// which returns the id of the page for binding.
        /// </value>
        public string GetPageIdFunctionName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to define root client objects
        /// if not exist.
        /// </summary>
        /// <value>
        ///   <c>true</c> if root client objects should be defined if not exist
        /// ; otherwise, <c>false</c>.
        /// </value>
        public bool DefineRootObjectsIfNotExist { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the client script should be minimized.
        /// </summary>
        /// <value>
        /// <c>true</c> if client script should be minimized; otherwise, <c>false</c>.
        /// </value>
        public bool MinimizeClientScript { get; set; }

        #endregion

        protected static object ResourcesLocker { get; private set; }
        protected Dictionary<string, string> VariablesReplacementValues { get; private set; }
        protected List<BindingData> Bindings
        {
            get { return _bindings ?? (_bindings = new List<BindingData>()); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a client-server binding.
        /// </summary>
        /// <param name="clientObjectString">The client object string, which contains the path to the client side.</param>
        /// <param name="serverObject">The server object.</param>
        /// <param name="clientPropertyName">Name of the client property to map.</param>
        /// <param name="serverPropertyPath">The server property path to map.</param>
        /// <param name="mappingMode">The property mapping mode.</param>
        public void AddBinding(string clientObjectString, object serverObject, string clientPropertyName, string serverPropertyPath, BindingMappingMode mappingMode = BindingMappingMode.TwoWay)
        {
            BindingMapping binding = BindingMapping.FromPropertyMapping(clientPropertyName, serverPropertyPath, mappingMode);
            AddBinding(clientObjectString, serverObject, binding);
        }

        /// <summary>
        /// Adds a client-server binding.
        /// </summary>
        /// <param name="clientObjectString">The client object string, which contains the path to the client side.</param>
        /// <param name="serverObject">The server object.</param>
        public void AddBinding(string clientObjectString, object serverObject)
        {
            if (serverObject == null)
            {
                throw new ArgumentNullException("serverObject");
            }

            BindingMapping objectBindingMapping;
            try
            {
                objectBindingMapping = BindingMapping.FromType(serverObject.GetType(), false);
            }
            catch (InvalidOperationException ioEx)
            {
                throw new InvalidOperationException(
                    "Binding cannot fully work for the given object. See inner exception for more details.", ioEx);
            }

            AddBinding(clientObjectString, serverObject, objectBindingMapping);
        }

        /// <summary>
        /// Adds a client-server binding.
        /// </summary>
        /// <param name="clientObjectString">The client object string, which contains the path to the client side.</param>
        /// <param name="serverObject">The server object.</param>
        /// <param name="objectBindingMapping">The object binding data.</param>
        protected void AddBinding(string clientObjectString, object serverObject, BindingMapping objectBindingMapping)
        {
            _bindingIdCounter++;
            string bindingId = string.Format("B{0}", _bindingIdCounter);
            BindingData bindingData = new BindingData(bindingId, clientObjectString, serverObject,
                                                      objectBindingMapping);
            Bindings.Add(bindingData);
        }
        
        /// <summary>
        /// Applies the client-server bindings to the given <see cref="BinderDefinitions.PageId"/>.
        /// </summary>
        public void ApplyServerBindings()
        {
            foreach (BindingData bd in Bindings)
            {
                BinderContext.Instance.RegisterBinding(PageId, bd.BindingId, bd.ServerObject, bd.ObjectBindingMapping, false);
            }
        }

        /// <summary>
        /// Gets the binder JavaScript script.
        /// </summary>
        /// <returns>The generated binder JavaScript code.</returns>
        public virtual string GetBinderScript()
        {
            StringBuilder script = new StringBuilder();
            script.Append(GetBinderClientScript());
            script.AppendLine();
            script.AppendFormat("var {0}=new {1}(\"{2}\");",
                                BinderClientObjectName, BinderClientConstructorFunctionName, PageId);
            script.AppendLine();
            script.Append(GetApplyDedicateImplementationScript());
            script.AppendLine();
            script.AppendFormat("{0}.beginServerChangesRequests();", BinderClientObjectName);
            script.AppendLine();

            foreach (BindingData bi in Bindings)
            {
                script.Append(GetBindingRegistrationScript(bi));
                script.AppendLine();
            }

            script.AppendFormat("{0}.applyBindings();", BinderClientObjectName);
            script.Append(GetAdditionalFunctionsScript());
            return script.ToString();
        }

        /// <summary>
        /// Gets the apply dedicate implementation for the binding script.
        /// </summary>
        /// <returns>Dedicate apply implementation for the binding script.</returns>
        protected abstract string GetApplyDedicateImplementationScript();

        /// <summary>
        /// Gets the binder client script.
        /// </summary>
        /// <returns>The generated binder client JavaScript code.</returns>
        private string GetBinderClientScript()
        {
            string script = string.Empty;

            Uri uri = new Uri("/WebBinding;component/Scripts/BinderClient.js", UriKind.Relative);
            lock (ResourcesLocker)
            {
                StreamResourceInfo sri = Application.GetResourceStream(uri);
                if (sri != null)
                {
                    using (StreamReader sr = new StreamReader(sri.Stream))
                    {
                        script = sr.ReadToEnd();
                    }
                }
            }

            script = Regex.Replace(script, _originalBinderClientConstructorFunctionName, BinderClientConstructorFunctionName);
            script = Regex.Replace(script, "_ApplicationRootContentUrl_/", this.ApplicationRootContentUrl);

            if (MinimizeClientScript)
            {
                script = GetMinimizedBinderClientScript(script);
            }

            return script;
        }

        /// <summary>
        /// Gets the minimized binder client script.
        /// </summary>
        /// <param name="originalScript">The original script.</param>
        /// <returns>Minimized version of the given script.</returns>
        private string GetMinimizedBinderClientScript(string originalScript)
        {
            string minimizedScript = Regex.Replace(originalScript, "/\\*-{3}([\\r\\n]|.)*?-{3}\\*/", string.Empty);

            foreach (KeyValuePair<string, string> vrv in VariablesReplacementValues)
            {
                minimizedScript = Regex.Replace(minimizedScript, vrv.Key, vrv.Value);
            }

            minimizedScript = Regex.Replace(minimizedScript, "[\\r\\n][\\r\\n \\t]*", string.Empty);
            minimizedScript = Regex.Replace(minimizedScript, " ?([=\\+\\{\\},\\(\\)!\\?:\\>\\<\\|&\\]\\[-]) ?", "$1");

            return minimizedScript;
        }

        /// <summary>
        /// Gets the binding registration script.
        /// </summary>
        /// <param name="bd">The binding data.</param>
        /// <returns>The binding registration.</returns>
        private string GetBindingRegistrationScript(BindingData bd)
        {
            StringBuilder script = new StringBuilder();

            if (DefineRootObjectsIfNotExist)
            {
                script.Append("((function() {if (!this[\"").Append(bd.ClientObjectString).Append("\"]){this[\"").Append(bd.ClientObjectString).Append("\"]={};}})());");
            }
            
            string objectBindingMapping = bd.ObjectBindingMapping.ToClientBindingMappingObjectString();

            script.AppendFormat("{0}.addBindingMapping(\"{1}\",{2},{3});", BinderClientObjectName,
                                bd.BindingId, bd.ClientObjectString, objectBindingMapping);

            return script.ToString();
        }

        /// <summary>
        /// Gets the additional functions script.
        /// </summary>
        /// <returns>Additional JavaScript functions used for the client-server binding.</returns>
        private string GetAdditionalFunctionsScript()
        {
            StringBuilder script = new StringBuilder();

            if (!string.IsNullOrEmpty(CreateBoundObjectFunctionName))
            {
                script.Append("function ").Append(CreateBoundObjectFunctionName).Append("(o,p){return ").Append(BinderClientObjectName).Append(".createBoundObjectForPropertyPath(o,p);}");
            }

            if (!string.IsNullOrEmpty(GetPageIdFunctionName))
            {
                script.Append("function ").Append(GetPageIdFunctionName).Append("(){return ").Append(BinderClientObjectName).Append(".pageId;}");
            }

            return script.ToString();
        }

        #endregion
    }
}
