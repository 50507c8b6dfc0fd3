// Stand-in for SharePoint's form controls in Microsoft.SharePoint.WebControls (input form sections, validators,
// DateTimeControl, ContentDatabaseSection, selectors, menu items) (called members only); not Microsoft's code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    public class InputFormTextBox : TextBox
    {
        // A multi-line text follows a line break, as .NET writes it (Mono's TextBox also writes the writer's
        // indentation, which a browser would post back as part of the text).
        protected override void Render(HtmlTextWriter writer)
        {
            if (TextMode != TextBoxMode.MultiLine)
            {
                base.Render(writer);
                return;
            }
            RenderBeginTag(writer);
            writer.Write(HttpUtility.HtmlEncode(Environment.NewLine + Text));
            RenderEndTag(writer);
        }
    }

    public class InputFormRequiredFieldValidator : RequiredFieldValidator
    {
    }

    public class InputFormRangeValidator : RangeValidator
    {
    }

    public class InputFormCustomValidator : CustomValidator
    {
    }

    public class EncodedLiteral : Literal
    {
        protected override void Render(HtmlTextWriter writer) => writer.Write(HttpUtility.HtmlEncode(Text));
    }

    // A titled section of a form; its templates are instantiated into it (a naming container, like SharePoint's user control).
    [ParseChildren(true)]
    public class InputFormSection : UserControl
    {
        public string Title
        {
            get => (string)ViewState["Title"];
            set => ViewState["Title"] = value;
        }

        public string Description
        {
            get => (string)ViewState["Description"];
            set => ViewState["Description"] = value;
        }

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Description { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_InputFormControls { get; set; }

        private readonly PlaceHolder _description = new PlaceHolder();
        private readonly PlaceHolder _controls = new PlaceHolder();

        protected override void OnInit(EventArgs e)
        {
            EnsureChildControls();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            Template_Description?.InstantiateIn(_description);
            Template_InputFormControls?.InstantiateIn(_controls);
            Controls.Add(_description);
            Controls.Add(_controls);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-inputformsection\"><h3>" + HttpUtility.HtmlEncode(Title) + "</h3><div class=\"ms-descriptiontext\">"
                + HttpUtility.HtmlEncode(Description));
            _description.RenderControl(writer);
            writer.Write("</div><div class=\"ms-inputformcontrols\">");
            _controls.RenderControl(writer);
            writer.Write("</div></div>");
        }
    }

    // A labelled input inside a form section; Template_Control is instantiated into it.
    [ParseChildren(true)]
    public class InputFormControl : UserControl
    {
        public string LabelText
        {
            get => (string)ViewState["LabelText"];
            set => ViewState["LabelText"] = value;
        }

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Control { get; set; }

        protected override void OnInit(EventArgs e)
        {
            EnsureChildControls();
            base.OnInit(e);
        }

        protected override void CreateChildControls() => Template_Control?.InstantiateIn(this);

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-inputformcontrol\"><label>" + HttpUtility.HtmlEncode(LabelText) + "</label> ");
            RenderChildren(writer);
            writer.Write("</div>");
        }
    }

    // A text input holding a date and time; the posted text is parsed back on postback.
    public class DateTimeControl : Control, IPostBackDataHandler
    {
        private const string Format = "yyyy-MM-dd HH:mm";

        public bool Enabled
        {
            get => (bool?)ViewState["Enabled"] ?? true;
            set => ViewState["Enabled"] = value;
        }

        public bool IsDateEmpty => ViewState["SelectedDate"] == null;

        public DateTime SelectedDate
        {
            get => (DateTime?)ViewState["SelectedDate"] ?? DateTime.MinValue;
            set => ViewState["SelectedDate"] = value;
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string text = (postCollection[postDataKey] ?? "").Trim();
            DateTime date;
            if (DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                SelectedDate = date;
            else
                ViewState.Remove("SelectedDate");
            // Always returning false means RaisePostDataChangedEvent is never called and no change
            // is signalled, unlike SharePoint's DateTimeControl, which raises a DateChanged event.
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        /// <summary>
        /// Renders one text box in yyyy-MM-dd HH:mm form, unlike SharePoint's DateTimeControl,
        /// which renders a date box with a calendar picker and separate hour and minute lists.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"text\" name=\"{0}\" id=\"{1}\" value=\"{2}\"{3} />", UniqueID, ClientID,
                IsDateEmpty ? "" : SelectedDate.ToString(Format, CultureInfo.InvariantCulture), Enabled ? "" : " disabled=\"disabled\"");
        }
    }

    public enum ContentDatabaseSectionMode
    {
        Edit = 1
    }

    // Database server, name, failover server and authentication inputs, read back after a postback.
    public class ContentDatabaseSection : UserControl
    {
        private readonly TextBox _server = new TextBox { ID = "DatabaseServer" };
        private readonly TextBox _name = new TextBox { ID = "DatabaseName" };
        private readonly TextBox _failover = new TextBox { ID = "FailoverDatabaseServer" };
        private readonly CheckBox _windowsAuthentication = new CheckBox { ID = "UseWindowsAuthentication", Checked = true, Text = "Windows authentication" };
        private readonly TextBox _userName = new TextBox { ID = "DatabaseUserName" };
        private readonly TextBox _password = new TextBox { ID = "DatabasePassword", TextMode = TextBoxMode.Password };

        public string Title
        {
            get => (string)ViewState["Title"];
            set => ViewState["Title"] = value;
        }

        public string Description
        {
            get => (string)ViewState["Description"];
            set => ViewState["Description"] = value;
        }

        public ContentDatabaseSectionMode DisplayMode
        {
            get => (ContentDatabaseSectionMode?)ViewState["DisplayMode"] ?? default(ContentDatabaseSectionMode);
            set => ViewState["DisplayMode"] = value;
        }

        public string DatabaseServer
        {
            get => Child(_server).Text.Trim();
            set => Child(_server).Text = value;
        }

        public string DatabaseName
        {
            get => Child(_name).Text.Trim();
            set => Child(_name).Text = value;
        }

        public string FailoverDatabaseServer
        {
            get => Child(_failover).Text.Trim();
            set => Child(_failover).Text = value;
        }

        public bool UseWindowsAuthentication => Child(_windowsAuthentication).Checked;

        public string DatabaseUserName => Child(_userName).Text.Trim();

        public string DatabasePassword => Child(_password).Text;

        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder { DataSource = DatabaseServer, InitialCatalog = DatabaseName, IntegratedSecurity = UseWindowsAuthentication };
                if (!UseWindowsAuthentication)
                {
                    builder.UserID = DatabaseUserName;
                    builder.Password = DatabasePassword;
                }
                if (FailoverDatabaseServer.Length > 0)
                    builder.FailoverPartner = FailoverDatabaseServer;
                return builder.ConnectionString;
            }
            set
            {
                var builder = new SqlConnectionStringBuilder(value);
                DatabaseServer = builder.DataSource;
                DatabaseName = builder.InitialCatalog;
                FailoverDatabaseServer = builder.FailoverPartner;
                Child(_windowsAuthentication).Checked = builder.IntegratedSecurity;
                Child(_userName).Text = builder.UserID;
                Child(_password).Text = builder.Password;
            }
        }

        private T Child<T>(T control)
        {
            EnsureChildControls();
            return control;
        }

        protected override void CreateChildControls()
        {
            foreach (Control control in new Control[] { _server, _name, _failover, _windowsAuthentication, _userName, _password })
                Controls.Add(control);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-inputformsection\" data-displaymode=\"{0}\"><h3>{1}</h3><div class=\"ms-descriptiontext\">{2}</div>",
                DisplayMode, HttpUtility.HtmlEncode(Title), HttpUtility.HtmlEncode(Description));
            foreach (var field in new[] { Tuple.Create("Database server", (Control)_server), Tuple.Create("Database name", (Control)_name),
                Tuple.Create("Failover database server", (Control)_failover), Tuple.Create("", (Control)_windowsAuthentication),
                Tuple.Create("Account", (Control)_userName), Tuple.Create("Password", (Control)_password) })
            {
                writer.Write("<div><label for=\"{0}\">{1}</label> ", field.Item2.ClientID, field.Item1);
                field.Item2.RenderControl(writer);
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }
    }

    // A selector of the content service: choosing an entry reloads the page with ?<Parameter>=<id> (dropping
    // RemoveQueryStringParameters); a load that carries that parameter raises ContextChange.
    public abstract class SelectorBase : Control
    {
        private readonly string _parameter;

        protected SelectorBase(string parameter) { _parameter = parameter; }

        public event EventHandler ContextChange;

        public string CurrentId
        {
            get => (string)ViewState["CurrentId"] ?? HttpContext.Current?.Request.QueryString[_parameter];
            set => ViewState["CurrentId"] = value;
        }

        public string[] RemoveQueryStringParameters { get; set; }

        protected Guid? CurrentGuid => Guid.TryParse(CurrentId, out Guid id) ? id : (Guid?)null;

        protected abstract IEnumerable<KeyValuePair<Guid, string>> Choices { get; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!string.IsNullOrEmpty(Page.Request.QueryString[_parameter]))
                ContextChange?.Invoke(this, EventArgs.Empty);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            HttpRequest request = HttpContext.Current.Request;
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
            query.Remove(_parameter);
            foreach (string name in RemoveQueryStringParameters ?? new string[0])
                query.Remove(name);
            string url = request.Path + "?" + (query.Count > 0 ? query + "&" : "") + _parameter + "=";
            writer.Write("<select id=\"{0}\" onchange=\"window.location.href = '{1}' + encodeURIComponent(this.value);\"><option value=\"\"></option>",
                ClientID, HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(url)));
            foreach (var choice in Choices)
                writer.Write("<option value=\"{0}\"{1}>{2}</option>", choice.Key,
                    string.Equals(choice.Key.ToString(), CurrentId, StringComparison.OrdinalIgnoreCase) ? " selected=\"selected\"" : "",
                    HttpUtility.HtmlEncode(choice.Value));
            writer.Write("</select>");
        }
    }

    // Chooses a web application of the content service (parameter WebApplicationId).
    public class WebApplicationSelector : SelectorBase
    {
        public WebApplicationSelector() : base("WebApplicationId") { }

        public SPWebApplication CurrentItem => CurrentGuid is Guid id ? SPWebService.ContentService.WebApplications.FirstOrDefault(w => w.Id == id) : null;

        protected override IEnumerable<KeyValuePair<Guid, string>> Choices =>
            SPWebService.ContentService.WebApplications.Select(w => new KeyValuePair<Guid, string>(w.Id, w.GetResponseUri(SPUrlZone.Default).ToString()));
    }

    // Chooses a site collection of the content service's web applications (parameter SiteId).
    public class SiteAdministrationSelector : SelectorBase
    {
        public SiteAdministrationSelector() : base("SiteId") { }

        public SPSite CurrentItem
        {
            get
            {
                if (!(CurrentGuid is Guid id))
                    return null;
                try
                {
                    return new SPSite(id);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
            }
        }

        protected override IEnumerable<KeyValuePair<Guid, string>> Choices =>
            SPWebService.ContentService.WebApplications.SelectMany(w => w.Sites).Select(s => new KeyValuePair<Guid, string>(s.ID, s.Url));
    }

    // A menu entry: a link running ClientOnClickScript or opening ClientOnClickNavigateUrl.
    public class MenuItemTemplate : Control
    {
        public string Text { get; set; }

        public string ClientOnClickScript { get; set; }

        public string ClientOnClickNavigateUrl { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            string script = !string.IsNullOrEmpty(ClientOnClickScript) ? ClientOnClickScript
                : "window.location.href = '" + HttpUtility.JavaScriptStringEncode(ClientOnClickNavigateUrl ?? "") + "';";
            writer.Write("<a href=\"javascript:;\" id=\"{0}\" onclick=\"{1}\">{2}</a>", ClientID,
                HttpUtility.HtmlAttributeEncode(script), HttpUtility.HtmlEncode(Text));
        }
    }
}
