/*
 * Defines small model types whose WebBound attributes cover each mapping case. It then checks the
 * client mapping string that BindingMapping builds from them, the mapping modes it infers from
 * accessors, and the errors it raises for mappings that cannot work.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace WebBinding.Tests
{
    public class Item
    {
        [WebBound(ClientPropertyName = "title")]
        public string Title { get; set; }
    }

    public class Person
    {
        [WebBound(ClientPropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Has only a getter, so its mode is inferred as OneWay.
        /// </summary>
        [WebBound]
        public int Age
        {
            get { return 0; }
        }

        /// <summary>
        /// Has only a setter, so its mode is inferred as OneWayToSource.
        /// </summary>
        [WebBound]
        public string Secret
        {
            set { }
        }

        /// <summary>
        /// Marked as a collection, and it carries Item's mapping as its element mapping.
        /// </summary>
        [WebBound]
        public List<Item> Items { get; set; }

        /// <summary>
        /// RecursionLevel 1 maps Person's properties once more under Friend, but that nested level
        /// gets no Friend entry of its own.
        /// </summary>
        [WebBound(RecursionLevel = 1)]
        public Person Friend { get; set; }

        /// <summary>
        /// Has no WebBound attribute, so it is left out of the mapping.
        /// </summary>
        public string NotBound { get; set; }
    }

    public class WriteOnlyTwoWay
    {
        /// <summary>
        /// Turning off automatic mode keeps the declared TwoWay, which a setter-only property
        /// cannot serve, so FromType throws.
        /// </summary>
        [WebBound(IndicateMappingModeAutomatically = false, MappingMode = BindingMappingMode.TwoWay)]
        public string Value
        {
            set { }
        }
    }

    public class ReadOnlyTwoWay
    {
        [WebBound(IndicateMappingModeAutomatically = false, MappingMode = BindingMappingMode.TwoWay)]
        public string Value
        {
            get { return null; }
        }
    }

    public class NotEnumerableCollection
    {
        /// <summary>
        /// Declared a collection although int is not IEnumerable, so FromType throws.
        /// </summary>
        [WebBound(IndicateCollectionTypeAutomatically = false, IsCollection = true)]
        public int Value { get; set; }
    }

    public class BindingMappingTests
    {
        /// <summary>
        /// Shared by the root level and the nested Friend level, since both list the same four
        /// properties.
        /// </summary>
        private const string PersonProperties =
            "{PP:\"name\",SPM:[],CEM:[],IC:false}," +
            "{PP:\"Age\",SPM:[],CEM:[],IC:false}," +
            "{PP:\"Secret\",SPM:[],CEM:[],IC:false}," +
            "{PP:\"Items\",SPM:[],CEM:[{PP:\"title\",SPM:[],CEM:[],IC:false}],IC:true}";

        [Fact]
        public void FromTypeMapsTheWebBoundPropertiesForTheClient()
        {
            BindingMapping mapping = BindingMapping.FromType(typeof(Person));

            // The root's client path is empty, and Friend repeats the Person properties without a
            // further Friend.
            Assert.Equal("{PP:\"\",SPM:[" + PersonProperties + ",{PP:\"Friend\",SPM:[" + PersonProperties + "],CEM:[],IC:false}],CEM:[],IC:false}",
                mapping.ToClientBindingMappingObjectString());
            Assert.Equal(BindingMappingMode.TwoWay, mapping.SubPropertiesMapping[0].RootMapping.MappingMode);
            Assert.Equal(BindingMappingMode.OneWay, mapping.SubPropertiesMapping[1].RootMapping.MappingMode);
            Assert.Equal(BindingMappingMode.OneWayToSource, mapping.SubPropertiesMapping[2].RootMapping.MappingMode);
            Assert.Equal("Items", mapping.SubPropertiesMapping[3].RootMapping.ServerPropertyPath);
        }

        [Theory]
        [InlineData(typeof(WriteOnlyTwoWay), "write-only")]
        [InlineData(typeof(ReadOnlyTwoWay), "read-only")]
        [InlineData(typeof(NotEnumerableCollection), "IEnumerable")]
        public void FromTypeRejectsMappingsThatCannotWork(Type serverType, string reason)
        {
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => BindingMapping.FromType(serverType));

            // The outer exception wraps the one that carries the reason.
            Assert.Contains(reason, ex.InnerException.Message);
        }

        [Fact]
        public void FromPropertyMappingWithADottedClientNameNestsTheClientMapping()
        {
            BindingMapping mapping = BindingMapping.FromPropertyMapping("a.b", "Name");

            // The dotted client name becomes path "a" holding a sub-mapping "b", while the server
            // path stays Name.
            Assert.Equal("{PP:\"a\",SPM:[{PP:\"b\",SPM:[],CEM:[],IC:false}],CEM:[],IC:false}",
                mapping.ToClientBindingMappingObjectString());
        }
    }
}
