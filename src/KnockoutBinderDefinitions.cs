namespace WebBinding
{
    /// <summary>
    /// Represents the binding definitions of a page whose client objects are bound with Knockout.
    /// </summary>
    public class KnockoutBinderDefinitions : BinderDefinitions
    {
        /// <summary>
        /// Gets the Knockout implementation of the bound values for the binding script:
        /// a bound value is a <c>ko.observable</c>, a bound array a <c>ko.observableArray</c>.
        /// </summary>
        /// <returns>The Knockout implementation for the binding script.</returns>
        protected override string GetApplyDedicateImplementationScript()
        {
            return string.Format(
                "{0}.createBoundValue=function(v){{return ko.observable(v);}};" +
                "{0}.createBoundArray=function(a){{return ko.observableArray(a);}};" +
                "{0}.getBoundValue=function(b){{return b();}};" +
                "{0}.setBoundValue=function(b,v){{b(v);}};" +
                "{0}.observeBoundValue=function(b,f){{b.subscribe(f);}};",
                BinderClientObjectName);
        }
    }
}
