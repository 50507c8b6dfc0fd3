using System;
using System.Web.UI.WebControls.WebParts;

namespace ZentaRel.RenmeTo.Attributes
{
    /// <summary>
    /// Replaces the default <see cref="WebDescriptionAttribute" /> to make sure the description is properly resourced.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizedWebDescriptionAttribute : WebDescriptionAttribute
    {
        /// <summary>
        /// Set once the resource key has been swapped for its localized text, so later reads do not
        /// look the key up again.
        /// </summary>
        private bool _isLocalized;
        
        /// <summary>
        /// Initializes a new instance of the attribute.
        /// </summary>
        /// <param name="description">Key for the description to be looked up.</param>
        public LocalizedWebDescriptionAttribute(string description)
            : base(description)
        { }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public override string Description
        {
            get
            {
                if (!this._isLocalized)
                {
                    // The resource key passed to the constructor is replaced in place by its
                    // looked-up text.
                    DescriptionValue = Utilities.GeneralUtilities.GetResourceString(base.Description);
                    this._isLocalized = true;
                }

                return base.Description;
            }
        }
    }
}
