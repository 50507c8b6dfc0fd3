// Stand-in for SharePoint's Microsoft.SharePoint lists and list items (called members only); not
// Microsoft's code. Item handles hold copies of the stored values: changes are shared on Update().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    // The full SharePoint 2016 set: names and values are turned into ribbon scope keys.
    public enum SPListTemplateType
    {
        InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103,
        Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109,
        DataSources = 110, WebTemplateCatalog = 111, UserInformation = 112, WebPartCatalog = 113, ListTemplateCatalog = 114,
        XMLForm = 115, MasterPageCatalog = 116, NoCodeWorkflows = 117, WorkflowProcess = 118, WebPageLibrary = 119,
        CustomGrid = 120, SolutionCatalog = 121, NoCodePublic = 122, ThemeCatalog = 123, DesignCatalog = 124,
        AppDataCatalog = 125, DataConnectionLibrary = 130, WorkflowHistory = 140, GanttTasks = 150, HelpLibrary = 151,
        AccessRequest = 160, PromotedLinks = 170, TasksWithTimelineAndHierarchy = 171, MaintenanceLogs = 175,
        Meetings = 200, Agenda = 201, MeetingUser = 202, Decision = 204, MeetingObjective = 207, TextBox = 210,
        ThingsToBring = 211, HomePageLibrary = 212, Posts = 301, Comments = 302, Categories = 303, Facility = 402,
        Whereabouts = 403, CallTrack = 404, Circulation = 405, Timecard = 420, Holidays = 421, IMEDic = 499,
        ExternalList = 600, MySiteDocumentLibrary = 700, IssueTracking = 1100, AdminTasks = 1200, HealthRules = 1220,
        HealthReports = 1221, DeveloperSiteDraftApps = 1230, SlideLibrary = 2100, AccessApp = 3100,
        AlchemyMobileForm = 3101, AlchemyApprovalWorkflow = 3102, SharingLinks = 3300
    }

    public class SPListTemplate
    {
        internal SPListTemplate() { }
        public enum QuickLaunchOptions { Off = 0, On = 1, Default = 2 }
    }

    /// <summary>
    /// Only six of SharePoint's built-in field ids are defined here.
    /// </summary>
    public static class SPBuiltInFieldId
    {
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public IEnumerator<SPList> GetEnumerator() => web.State.Lists.ToList().Select(l => SPList.Wrap(l, web)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public SPList this[string strListName] =>
            SPList.Wrap(web.State.Lists.FirstOrDefault(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'."), web);

        public SPList this[Guid uniqueID] =>
            SPList.Wrap(web.State.Lists.FirstOrDefault(l => l.Id == uniqueID)
                ?? throw new ArgumentException("List '" + uniqueID + "' does not exist at site with URL '" + web.Url + "'."), web);

        /// <summary>
        /// featureId, docTemplateType and quickLaunchOptions are ignored here, unlike SharePoint,
        /// which uses them to pick the template and set the Quick Launch link.
        /// </summary>
        public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType,
            SPListTemplate.QuickLaunchOptions quickLaunchOptions) =>
            Create(web.State, title, url, (SPListTemplateType)templateType, description).Id;

        public SPList EnsureSiteAssetsLibrary() =>
            SPList.Wrap(web.State.Lists.FirstOrDefault(l => l.Url.Equals("SiteAssets", StringComparison.OrdinalIgnoreCase))
                ?? Create(web.State, "Site Assets", "SiteAssets", SPListTemplateType.DocumentLibrary), web);

        internal static ListState Create(WebState web, string title, string url, SPListTemplateType template, string description = null)
        {
            url = (string.IsNullOrEmpty(url) ? "Lists/" + title.Replace(" ", "") : url).Trim('/');
            if (web.Lists.Any(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase) || l.Url.Equals(url, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
            var list = new ListState { Web = web, Title = title, Description = description, Url = url, Template = (int)template };
            list.Fields.AddRange(SPField.BuiltIn());
            web.Lists.Add(list);
            return list;
        }
    }

    public class SPList
    {
        internal readonly ListState State;
        SPFolder rootFolder;

        internal SPList(ListState state, SPWeb web)
        {
            State = state;
            ParentWeb = web;
            Hidden = state.Hidden;
            NoCrawl = state.NoCrawl;
            EnableFolderCreation = state.EnableFolderCreation;
        }

        internal static SPList Wrap(ListState state, SPWeb web) => state.IsLibrary ? new SPDocumentLibrary(state, web) : new SPList(state, web);

        public Guid ID => State.Id;
        public string Title => State.Title;
        public SPListTemplateType BaseTemplate => (SPListTemplateType)State.Template;
        public SPWeb ParentWeb { get; }
        public bool Hidden { get; set; }
        public bool NoCrawl { get; set; }
        public bool EnableFolderCreation { get; set; }
        public int ItemCount => State.Items.Count;
        public SPFieldCollection Fields => new SPFieldCollection(State);
        public SPFolder RootFolder => rootFolder ?? (rootFolder = new SPFolder(ParentWeb, State, ""));
        public SPListItemCollection Items => GetItems(null);

        public SPListItemCollection GetItems(SPQuery query) =>
            new SPListItemCollection(this, Caml.Run(State, query?.Query, query?.RowLimit ?? 0).Select(i => new SPListItem(this, i)));

        public SPListItem AddItem() => new SPListItem(this, SPFileSystemObjectType.File, null);

        public SPListItem GetItemById(int id) =>
            new SPListItem(this, State.Items.FirstOrDefault(i => i.Id == id) ?? throw new ArgumentException("Item does not exist. It may have been deleted by another user."));

        public virtual void Update()
        {
            State.Hidden = Hidden;
            State.NoCrawl = NoCrawl;
            State.EnableFolderCreation = EnableFolderCreation;
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(ListState state, SPWeb web) : base(state, web) { ForceCheckout = state.ForceCheckout; }

        public bool ForceCheckout { get; set; }

        public override void Update()
        {
            base.Update();
            State.ForceCheckout = ForceCheckout;
        }
    }

    public class SPListItem
    {
        ItemState state;
        readonly Dictionary<Guid, object> values;
        readonly SPFileSystemObjectType type;
        readonly string path;

        internal SPListItem(SPList list, ItemState state)
        {
            ParentList = list;
            this.state = state;
            values = new Dictionary<Guid, object>(state.Values);
            type = state.Type;
            path = state.Path;
        }

        internal SPListItem(SPList list, SPFileSystemObjectType type, string path)
        {
            ParentList = list;
            values = new Dictionary<Guid, object>();
            this.type = type;
            this.path = path;
        }

        public SPList ParentList { get; }
        public int ID => state?.Id ?? 0;
        public string Title => this[SPBuiltInFieldId.Title]?.ToString();
        public SPFieldCollection Fields => ParentList.Fields;
        public SPFile File => type == SPFileSystemObjectType.File && path != null ? new SPFile(ParentList.State, path) : null;
        public SPFolder Folder => type == SPFileSystemObjectType.Folder ? new SPFolder(ParentList.ParentWeb, ParentList.State, path) : null;

        public object this[Guid fieldId]
        {
            get { return values.TryGetValue(fieldId, out var value) ? value : null; }
            set
            {
                if (!ParentList.State.Fields.Any(f => f.Id == fieldId)) throw new ArgumentException("Value does not fall within the expected range.");
                values[fieldId] = RootHooks.Normalize(value);
            }
        }

        public object this[string fieldName]
        {
            get { return this[FieldId(fieldName)]; }
            set { this[FieldId(fieldName)] = value; }
        }

        Guid FieldId(string name) =>
            (ParentList.State.Fields.FirstOrDefault(f => f.InternalName == name) ?? ParentList.State.Fields.FirstOrDefault(f => f.Title == name)
             ?? throw new ArgumentException("Value does not fall within the expected range.")).Id;

        public void Update()
        {
            var list = ParentList.State;
            var now = DateTime.Now;
            object user = RootHooks.Normalize(RootHooks.Owner);
            if (state == null)
            {
                if (path != null && list.Find(path, type) != null) throw new SPException("A file or folder with the name " + path + " already exists.");
                state = new ItemState { Id = list.NextId++, Type = type, Path = path };
                values[SPBuiltInFieldId.ID] = state.Id;
                if (!values.ContainsKey(SPBuiltInFieldId.Created)) values[SPBuiltInFieldId.Created] = now;
                if (!values.ContainsKey(SPBuiltInFieldId.Author)) values[SPBuiltInFieldId.Author] = user;
                if (type == SPFileSystemObjectType.Folder && !values.ContainsKey(SPBuiltInFieldId.Title)) values[SPBuiltInFieldId.Title] = RootHooks.Leaf(path);
                list.Items.Add(state);
            }
            else if (!list.Items.Contains(state)) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            values[SPBuiltInFieldId.Modified] = now;
            values[SPBuiltInFieldId.Editor] = user;
            state.Values = new Dictionary<Guid, object>(values);
        }

        public void Delete()
        {
            var list = ParentList.State;
            if (state == null || !list.Items.Remove(state)) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            if (type == SPFileSystemObjectType.Folder)
                list.Items.RemoveAll(i => i.Path != null && i.Path.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The item is removed for good and the returned id matches no recycle bin entry, unlike
        /// SharePoint, which moves the item to the recycle bin and returns that entry's id.
        /// </summary>
        public Guid Recycle()
        {
            Delete();
            return Guid.NewGuid();
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            List = list;
            this.items = items.ToList();
        }

        public SPList List { get; }
        public int Count => items.Count;
        public SPListItem this[int index] => items[index];
        public SPListItemCollectionPosition ListItemCollectionPosition => null;   // everything comes in one page
        public SPListItem GetItemById(int id) => List.GetItemById(id);
        public bool ContainsListItemId(int id) => items.Any(i => i.ID == id);

        // A new item (folder or file) under folderUrl (server-relative; empty = the root folder), saved by Update().
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            string parent = "";
            if (!string.IsNullOrEmpty(folderUrl) && List.ParentWeb.FindList(folderUrl, out parent) != List.State)
                throw new ArgumentException("The folder " + folderUrl + " is not in the list " + List.Title + ".");
            return new SPListItem(List, underlyingObjectType, RootHooks.Join(parent, leafName.Trim('/')));
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class SPListItemCollectionPosition { }
}
