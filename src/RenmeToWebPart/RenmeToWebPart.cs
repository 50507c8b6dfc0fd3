/*
 * A SharePoint web part that renders ribbon markup built by RenmeToWebPartHelper. OnInit adds a
 * script flag, creates the placeholder and subscribes Page_Load. Page_Load clears
 * IgnoreContextualFilter when no group filter is set. OnPreRender passes every setting and the
 * ClientID to PopulateRibbonHtml, which fills the placeholder. The six properties are shared
 * personalization settings shown in the tool pane under the RenmeTo category, with labels from
 * resource keys, and IWebEditable supplies custom editor parts.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using ZentaRel.RenmeTo.WebPartHelpers;
using System.Web.UI.WebControls;
using ZentaRel.RenmeTo.Attributes;
using System.ComponentModel;

namespace ZentaRel.RenmeTo.RenmeToWebPart
{
    [ToolboxItem(false)]
    public class RenmeToWebPart : WebPart, IWebEditable
    {
        protected PlaceHolder ribbonHtmlPlaceHolder;

        /// <summary>
        /// These defaults apply until stored personalization values are loaded. The other
        /// properties start as null or false.
        /// </summary>
        public RenmeToWebPart()
        {
            this.OverrideTab = false;
            this.IgnorePermissionCheck = false;
        }

        #region Properties
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [LocalizedWebDisplayName("WebPart_ScopeKey_DisplayName")]
        [LocalizedWebDescription("WebPart_ScopeKey_Description")]
        [Category("RenmeTo")]
        public string ScopeKey
        { get; set; }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [LocalizedWebDisplayName("WebPart_GroupFilter_DisplayName")]
        [LocalizedWebDescription("WebPart_GroupFilter_Description")]
        [Category("RenmeTo")]
        public string GroupFilter
        { get; set; }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [LocalizedWebDisplayName("WebPart_OverrideRibbonTab_DisplayName")]
        [LocalizedWebDescription("WebPart_OverrideRibbonTab_Description")]
        [Category("RenmeTo")]
        public bool OverrideTab
        { get; set; }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [LocalizedWebDisplayName("WebPart_IgnorePermissionCheck_DisplayName")]
        [LocalizedWebDescription("WebPart_IgnorePermissionCheck_Description")]
        [Category("RenmeTo")]
        public bool IgnorePermissionCheck
        { get; set; }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [LocalizedWebDisplayName("WebPart_IgnoreContextualFilter_DisplayName")]
        [LocalizedWebDescription("WebPart_IgnoreContextualFilter_Description")]
        [Category("RenmeTo")]
        public bool IgnoreContextualFilter
        { get; set; }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [LocalizedWebDisplayName("WebPart_DisableGrouping_DisplayName")]
        [LocalizedWebDescription("WebPart_DisableGrouping_Description")]
        [Category("RenmeTo")]
        public bool DisableGrouping
        { get; set; }
        #endregion



        #region Override Methods
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // This has to run in OnInit: the placeholder must exist before OnPreRender, and
            // Page_Load is only wired here.
            InitializeControl();
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The contextual filter option has effect only with a group filter, so the helper gets
            // false whenever GroupFilter is null or empty.
            if (string.IsNullOrEmpty(this.GroupFilter))
            {
                this.IgnoreContextualFilter = false;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // This runs after Load, so it sees the value Page_Load may have reset. The base
            // OnPreRender follows.
            RenmeToWebPartHelper.PopulateRibbonHtml(this.Page, this.ribbonHtmlPlaceHolder, this.ScopeKey, this.GroupFilter, this.OverrideTab, this.IgnorePermissionCheck, this.IgnoreContextualFilter, this.DisableGrouping, this.ClientID);

            base.OnPreRender(e);
        }
        #endregion

        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            return RenmeToWebPartHelper.CustomEditorPart.CreateEditorParts(this);
        }

        /// <summary>
        /// The tool pane edits this web part's own properties.
        /// </summary>
        object IWebEditable.WebBrowsableObject => this;

        private void InitializeControl()
        {
            // Sets a global flag in the page, so client script can tell that the web part is
            // present.
            this.Controls.Add(new LiteralControl("\r\n<script type=\"text/javascript\">\r\n    window._renmeToIsWebPartLoaded = true;\r\n</script>\r\n"));

            this.ribbonHtmlPlaceHolder = new PlaceHolder();
            this.ribbonHtmlPlaceHolder.ID = "ribbonHtmlPlaceHolder";
            this.Controls.Add(this.ribbonHtmlPlaceHolder);

            // Subscribing here, during Init, is what makes Page_Load run, as the class wires it
            // nowhere else.
            this.Load += new EventHandler(Page_Load);
        }
    }
}
