/*
 * Tests how binding definitions number and store added bindings, how a mapping error surfaces from
 * AddBinding, and which handler the route handler picks for each request id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Routing;
using Xunit;

namespace WebBinding.Tests
{
    public class BinderDefinitionsTests
    {
        /// <summary>
        /// Subclasses the Knockout definitions only to expose the protected Bindings list to the
        /// assertions.
        /// </summary>
        private class TestBinderDefinitions : KnockoutBinderDefinitions
        {
            public List<BindingData> AddedBindings
            {
                get { return Bindings; }
            }
        }

        [Fact]
        public void AddBindingNumbersTheBindingsAndKeepsTheirMappings()
        {
            TestBinderDefinitions definitions = new TestBinderDefinitions();
            Person person = new Person();

            definitions.AddBinding("vm", person);
            definitions.AddBinding("vm", person, "a.b", "Name", BindingMappingMode.OneWay);

            BindingData whole = definitions.AddedBindings[0];
            BindingData onePath = definitions.AddedBindings[1];
            // Ids count from B1 in call order, so the second binding on the same name "vm" gets
            // B2.
            Assert.Equal("B1", whole.BindingId);
            Assert.Same(person, whole.ServerObject);
            // Comparing client mapping strings shows that the whole-object binding uses the
            // mapping built from the Person type.
            Assert.Equal(BindingMapping.FromType(typeof(Person)).ToClientBindingMappingObjectString(),
                whole.ObjectBindingMapping.ToClientBindingMappingObjectString());
            Assert.Equal("B2", onePath.BindingId);
            Assert.Equal("a.b", onePath.ObjectBindingMapping.RootMapping.ClientPropertyPath);
            Assert.Equal("Name", onePath.ObjectBindingMapping.RootMapping.ServerPropertyPath);
            Assert.Equal(BindingMappingMode.OneWay, onePath.ObjectBindingMapping.RootMapping.MappingMode);
        }

        [Fact]
        public void AddBindingSurfacesAMappingError()
        {
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(
                () => new KnockoutBinderDefinitions().AddBinding("vm", new WriteOnlyTwoWay()));

            // The reason sits one wrapper deeper here than when BindingMapping.FromType is called
            // directly, so AddBinding wraps the mapping error once more.
            Assert.Contains("write-only", ex.InnerException.InnerException.Message);
        }

        [Theory]
        [InlineData("propertyChangeRequest", typeof(BinderHttpAsyncHandler))]
        [InlineData("propertiesChangeNotification", typeof(BinderHttpHandler))]
        public void RouteHandlerGivesTheLongPollToTheAsyncHandler(string requestId, Type handlerType)
        {
            // The URL path is the same in both cases and only the requestId query parameter
            // changes, so the parameter alone selects the handler.
            HttpRequest request = new HttpRequest(string.Empty, "http://localhost/webBindingHandler", "requestId=" + requestId);
            HttpContextWrapper context = new HttpContextWrapper(new HttpContext(request, new HttpResponse(TextWriter.Null)));

            IHttpHandler handler = new BinderRouteHandler().GetHttpHandler(new RequestContext(context, new RouteData()));

            Assert.IsType(handlerType, handler);
        }
    }
}
