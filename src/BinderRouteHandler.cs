using System.Web.Routing;
using System.Web;

namespace WebBinding
{
    /// <summary>
    /// Represents a .NET binding binder route handler,
    /// responsible on returning the handler of the bindings request,
    /// according to the request params.
    /// </summary>
    internal class BinderRouteHandler:IRouteHandler
    {
        #region IRouteHandler Members

        /// <summary>
        /// Gets the HTTP handler.
        /// </summary>
        /// <param name="requestContext">The request context.</param>
        /// <returns>
        /// An instance of <see cref="IHttpHandler"/> object, according to the request parameters.
        /// </returns>
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            // Request.Params merges query string, form, cookies and server variables. A missing
            // "requestId" gives null and falls through to the synchronous handler.
            string requestId = requestContext.HttpContext.Request.Params["requestId"];

            // If the request is for an async client-server bindings handler.
            if (requestId == "propertyChangeRequest")
            {
                // Only the exact, case-sensitive value "propertyChangeRequest" selects the waiting
                // async handler. Each request gets a new handler instance, so no handler state is
                // shared between requests.
                return new BinderHttpAsyncHandler();
            }

            // Otherwise, it's a request for the client-server handler.
            return new BinderHttpHandler();
        }

        #endregion
    }
}
