using System;
using System.Web;

namespace WebBinding
{
    /// <summary>
    /// Represents the handler of the client's long-polled server changes requests.
    /// </summary>
    internal class BinderHttpAsyncHandler : IHttpAsyncHandler
    {
        #region IHttpAsyncHandler Members

        /// <summary>
        /// Gets a value indicating whether another request can use this handler.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Begins waiting for the server changes of the requesting page.
        /// </summary>
        /// <param name="context">The http context.</param>
        /// <param name="cb">The call-back to call when the changes are written.</param>
        /// <param name="extraData">The extra data of the request.</param>
        /// <returns>The <see cref="ChangeRequestAsyncResult"/> of the request.</returns>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            ChangeRequestAsyncResult result = new ChangeRequestAsyncResult(cb, context, extraData);
            result.BeginProcess();
            return result;
        }

        /// <summary>
        /// Ends the request; the changes are already written by the <see cref="ChangeRequestAsyncResult"/>.
        /// </summary>
        /// <param name="result">The async result of the request.</param>
        public void EndProcessRequest(IAsyncResult result)
        {
        }

        /// <summary>
        /// Not used: the requests are processed asynchronously.
        /// </summary>
        /// <param name="context">The http context.</param>
        public void ProcessRequest(HttpContext context)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
