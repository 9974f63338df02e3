using System.Web;
using System.Web.Script.Serialization;

namespace WebBinding
{
    /// <summary>
    /// Represents the handler of the client changes notifications,
    /// which hands the changed values to the <see cref="BinderContext"/>.
    /// </summary>
    internal class BinderHttpHandler : IHttpHandler
    {
        #region IHttpHandler Members

        /// <summary>
        /// Gets a value indicating whether another request can use this handler.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Processes a client properties or collections change notification.
        /// </summary>
        /// <param name="context">The http context.</param>
        public void ProcessRequest(HttpContext context)
        {
            string requestId = context.Request.Params["requestId"];
            string pageId = context.Request.Params["pageId"];
            JavaScriptSerializer js = new JavaScriptSerializer();

            if (requestId == "propertiesChangeNotification")
            {
                PropertiesValuesNotificationData[] propertiesNotification =
                    js.Deserialize<PropertiesValuesNotificationData[]>(context.Request.Params["propertiesNotification"]);
                BinderContext.Instance.PostPropertiesUpdate(pageId, propertiesNotification);
            }
            else if (requestId == "collectionsChangeNotification")
            {
                CollectionsValuesNotificationData[] collectionsNotification =
                    js.Deserialize<CollectionsValuesNotificationData[]>(context.Request.Params["collectionsNotification"]);
                BinderContext.Instance.PostCollectionsUpdate(pageId, collectionsNotification);
            }
        }

        #endregion
    }
}
