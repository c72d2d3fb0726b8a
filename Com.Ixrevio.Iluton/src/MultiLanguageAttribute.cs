using System;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Class MultiLanguageAttribute.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    [AttributeUsage(AttributeTargets.Property)]
    public class MultiLanguageAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the resource.
        /// </summary>
        /// <value>The resource.</value>
        public string[] Resource { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is notify changed.
        /// </summary>
        /// <value><c>true</c> if this instance is notify changed; otherwise, <c>false</c>.</value>
        public bool IsNotifyChanged { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiLanguageAttribute"/> class.
        /// </summary>
        public MultiLanguageAttribute()
        {
            // Change notification is on by default. Set IsNotifyChanged to false to opt a property
            // out.
            IsNotifyChanged = true;
        }
    }
}
