using System;
using System.Web.Mvc;

namespace WebBinding.Example
{
    /// <summary>
    /// Represents the controller of the example's one page.
    /// </summary>
    public class HomeController : Controller
    {
        /// <summary>
        /// Binds the shared model to the page's "vm" object and writes the binder script into the page.
        /// </summary>
        /// <returns>The page.</returns>
        public ActionResult Index()
        {
            KnockoutBinderDefinitions definitions = new KnockoutBinderDefinitions
                {
                    PageId = Guid.NewGuid().ToString(),
                    ApplicationRootContentUrl = Url.Content("~/"),
                    CreateBoundObjectFunctionName = "createBoundObject",
                    DefineRootObjectsIfNotExist = true
                };
            definitions.AddBinding("vm", ExampleModel.Instance);
            definitions.ApplyServerBindings();
            ViewData["BinderScript"] = definitions.GetBinderScript();
            return View();
        }
    }
}
