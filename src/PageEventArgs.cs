using System;

namespace WebBinding
{
    /// <summary>
    /// Represents the data of a page event, raised when a page is added to or removed from the binder context.
    /// </summary>
    public class PageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the page id.
        /// </summary>
        /// <value>
        /// The id of the page.
        /// </value>
        public string PageId { get; set; }
    }
}
