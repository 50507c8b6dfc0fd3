using System;
using System.Web.UI.WebControls.WebParts;

namespace ZentaRel.RenmeTo.Attributes
{
    /// <summary>
    /// Replaces the default <see cref="WebDisplayNameAttribute" /> to make sure the display name is properly resourced.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizedWebDisplayNameAttribute : WebDisplayNameAttribute
    {
        /// <summary>
        /// Set once the resource key has been swapped for its localized text, so later reads do not
        /// look the key up again.
        /// </summary>
        private bool _isLocalized;
        
        /// <summary>
        /// Initializes a new instance of the attribute.
        /// </summary>
        /// <param name="displayName">Key for the display name to be looked up.</param>
        public LocalizedWebDisplayNameAttribute(string displayName)
            : base(displayName)
        { }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (!this._isLocalized)
                {
                    // The resource key passed to the constructor is replaced in place by its
                    // looked-up text.
                    DisplayNameValue = Utilities.GeneralUtilities.GetResourceString(base.DisplayName);

                    this._isLocalized = true;
                } 
                
                return base.DisplayName;
            }
        }
    }
}
