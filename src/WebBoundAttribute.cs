using System;

namespace WebBinding
{
    /// <summary>
    /// Indicates that a property should be in the client and server bindings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WebBoundAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebBoundAttribute"/> class.
        /// </summary>
        public WebBoundAttribute()
        {
            // With these defaults, a bare attribute leaves everything automatic. MappingMode and
            // IsCollection take effect only when the matching Indicate…Automatically flag is set
            // to false.
            IndicateCollectionTypeAutomatically = true;
            MappingMode = BindingMappingMode.TwoWay;
            IndicateMappingModeAutomatically = true;
            // RecursionLevel starts at 5. It is a uint, so 0 is its lowest value.
            RecursionLevel = 5;
        }

        /// <summary>
        /// Gets or sets the client property name.
        /// </summary>
        /// <value>
        /// The client property name.
        /// </value>
        public string ClientPropertyName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property is a collection type.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the property is a collection type;
        ///   otherwise, <c>false</c>.
        /// </value>
        public bool IsCollection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the values collection type
        /// of the property should be determined automatically.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the values collection type
        ///   of the property should be determined automatically;
        ///   otherwise, <c>false</c>.
        /// </value>
        public bool IndicateCollectionTypeAutomatically { get; set; }

        /// <summary>
        /// Gets or sets the property binding-mapping mode.
        /// </summary>
        /// <value>
        /// The property binding-mapping mode.
        /// </value>
        public BindingMappingMode MappingMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property binding-mapping
        /// mode should be determined automatically.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the property binding-mapping
        ///   mode should be determined automatically; otherwise, <c>false</c>.
        /// </value>
        public bool IndicateMappingModeAutomatically { get; set; }

        /// <summary>
        /// Gets or sets the recursion level for the binder to go deeply
        /// through the property hierarchy if the property type is a class.
        /// </summary>
        /// <value>
        /// The recursion level for the binder to go deeply
        /// through the property hierarchy if the property type is a class.
        /// </value>
        public uint RecursionLevel { get; set; }
    }
}
