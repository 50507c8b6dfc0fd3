/*
 * Turns help-link definitions stored on management list items into RibbonItem objects, and
 * supplies localized lists of permissions, scopes and page selectors for editing them.
 * GetRibbonItems reads the item's XML field of Item elements and its shared fields (icon, size,
 * scope, selector, permissions, unique id, metadata XML). It builds one RibbonItem per usable Item
 * element, and GetRibbonItem narrows that set to a single locale, falling back to locale 0.
 * Metadata is a small XML document kept as a string: the GetMetadataValue and SetMetadataValue
 * pairs read and rewrite single elements in it, and the computed properties parse it again on each
 * read. The Standard methods fill per-locale static caches once, under a lock on each cache, from
 * resource strings.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZentaRel.RenmeTo.Data
{
    /// <summary>
    /// One help entry for one locale. It combines the display settings shared by every entry from
    /// its source item, the text and link from one Item element, and the ids of the list item it
    /// came from. Instances from GetRibbonItems take their values from the source item; instances
    /// built directly start from the constructor's defaults.
    /// </summary>
    internal class RibbonItem
    {
        #region Public Constructors
        /// <summary>
        /// Size, Group and Scope get the same values GetRibbonItems gives to blank fields (Large,
        /// Help, GenericList), so a directly built instance starts like a parsed one with empty
        /// fields. Permissions starts as an empty list, not with the three Any entries
        /// GetRibbonItems adds when the permissions field is blank.
        /// </summary>
        public RibbonItem()
        {
            this.Size = "Large";
            this.Group = "Help";
            this.GroupSequence = 0;
            this.Scope = SPListTemplateType.GenericList.ToString();

            // SPContext.Current is null outside a web request, for example in a timer job or a
            // console tool, so the fixed LCID 1033 is used there; inside a request the current
            // web's locale is taken. GetRibbonItems overwrites Locale for every entry it keeps.
            if (SPContext.Current != null) { this.Locale = SPContext.Current.Web.Locale.LCID; }
            else { this.Locale = 1033; }
            
            this.Permissions = new List<string>();
        }
        #endregion

        #region Properties
        // Display
        public string Icon { get; set; }
        /// <summary>
        /// Holds the RenmeToSize field text; GetRibbonItems replaces an empty value with Large.
        /// </summary>
        public string Size { get; set; }
        /// <summary>
        /// Compared as text: the default is the enum name GenericList, which is also a key in
        /// GetStandardScopes. For inline-help targets a blank field leaves this empty.
        /// </summary>
        public string Scope { get; set; }
        /// <summary>
        /// Raw RenmeToSelector text; no default is applied, so it stays empty when the field is
        /// blank.
        /// </summary>
        public string Selector { get; set; }

        // Localizable
        public string Title { get; set; }
        /// <summary>
        /// Taken from the Item element's Description attribute; XmlElement.GetAttribute returns an
        /// empty string when the attribute is missing, so this is never null for parsed entries.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Passed through GeneralUtilities.Sanitize before it is stored. An Item whose sanitized
        /// link is empty, or whose sanitizing throws, produces no entry.
        /// </summary>
        public string Link { get; set; }

        // System
        public int Locale { get; set; }
        /// <summary>
        /// The Item element's Group attribute, replaced by Help when empty.
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// Parsed with int.Parse from the GroupSequence attribute, so non-numeric text throws out
        /// of GetRibbonItems; a missing or empty attribute gives 0.
        /// </summary>
        public int GroupSequence { get; set; }
        /// <summary>
        /// The raw RenmeToMetadataXml text of the source item, the same string on every entry built
        /// from that item. The computed properties below parse it again on each read, so changing
        /// this string changes what they return.
        /// </summary>
        public string Metadata { get; set; }
        /// <summary>
        /// Guid.Empty when the RenmeToUniqueId field is blank or does not hold a valid Guid.
        /// </summary>
        public Guid UniqueId { get; set; }
        /// <summary>
        /// Set through bool.Parse, which accepts True or False in any casing and throws on other
        /// text; a missing attribute gives false.
        /// </summary>
        public bool ShowInNewWindow { get; set; }
        /// <summary>
        /// Taken from the Viewer attribute, or a fixed default name when the attribute is empty.
        /// </summary>
        public string Viewer { get; set; }
        /// <summary>
        /// Every entry returned by one GetRibbonItems call holds the same list instance, so adding
        /// to one entry's list changes all of them.
        /// </summary>
        public List<string> Permissions { get; set; }
        /// <summary>
        /// These ids locate the list item the entry was read from, from web application down to
        /// item. GetRibbonItem(int, Guid, Guid, Guid, int) takes the item, list, web and site ids
        /// to reopen it.
        /// </summary>
        public Guid RibbonProviderWebApplicationId { get; set; }
        public Guid RibbonProviderSiteId { get; set; }
        public Guid RibbonProviderWebId { get; set; }
        public Guid RibbonProviderListId { get; set; }
        public int RibbonProviderItemId { get; set; }
        /// <summary>
        /// Full URL of the web that holds the source list, taken from SPWeb.Url.
        /// </summary>
        public string RibbonProviderWebUrl { get; set; }
        public string FilterValue { get; set; }

        // Help Tab Filter
        public string RegularExpressionHelpTabFilterValue
        {
            get
            {
                // Parses Metadata and returns the text of the first RegularExpression element at
                // any depth. It returns null when Metadata is empty or has no such element;
                // malformed Metadata throws XmlException from this getter.
                return GetMetadataValue(this.Metadata, "RegularExpression");
            }
        }

        // Inline Help Filter
        public string RegularExpressionInlineHelpFilterValue
        {
            get
            {
                // Same lookup for the RegularExpressionInlineHelp element. Descendants matches the
                // exact element name, so this lookup and the RegularExpression lookup above never
                // return each other's element.
                return GetMetadataValue(this.Metadata, "RegularExpressionInlineHelp");
            }
        }

        // Sorting
        public int Sequence
        {
            get
            {
                int value = 0;
                // TryParse leaves value at 0 for null, empty or non-numeric text, so a missing
                // Sequence reads as 0. For metadata holding <Sequence>5</Sequence> it returns 5,
                // and for <Sequence>abc</Sequence> it returns 0.
                int.TryParse(GetMetadataValue(this.Metadata, "Sequence"), out value);
                return value;
            }
        }

        // Force Display
        public int AutoShowOnView
        {
            get
            {
                int value = 0;
                // Same rule for AutoShowOnView: the stored text must be an integer, otherwise the
                // result is 0.
                int.TryParse(GetMetadataValue(this.Metadata, "AutoShowOnView"), out value);
                return value;
            }
        }

        // Force Display
        public DateTime? AutoShowOnViewAfter
        {
            get
            {
                DateTime result;
                string value = GetMetadataValue(this.Metadata, "AutoShowOnViewAfter");

                // DateTime.TryParse reads the text with the current thread culture, so the result
                // depends on the culture of the caller. Missing or unparseable values give null
                // rather than DateTime.MinValue.
                if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, out result))
                {
                    return result;
                }

                return null;
            }
        }
        #endregion

        #region Static Private Properties
        /// <summary>
        /// Per-locale caches keyed by LCID. Each dictionary is also the lock object for its own
        /// Standard method, so the six caches fill independently of each other.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, string>> _standardListPermissions = new Dictionary<int, Dictionary<string, string>>();
        private static readonly Dictionary<int, Dictionary<string, string>> _standardPersonalPermissions = new Dictionary<int, Dictionary<string, string>>();
        private static readonly Dictionary<int, Dictionary<string, string>> _standardSiteSettingsPermissions = new Dictionary<int, Dictionary<string, string>>();
        private static readonly Dictionary<int, Dictionary<string, string>> _standardPermissionDescriptions = new Dictionary<int, Dictionary<string, string>>();
        /// <summary>
        /// Scopes and selectors are cached in insertion order; their getters return a freshly
        /// sorted copy of the list on each call.
        /// </summary>
        private static readonly Dictionary<int, List<ScopeInfo>> _standardScopes = new Dictionary<int, List<ScopeInfo>>();
        private static readonly Dictionary<int, List<SelectorInfo>> _standardSelectors = new Dictionary<int, List<SelectorInfo>>();
        #endregion

        #region Static Public Methods

        /// <summary>
        /// Opens the site collection and the web by id, disposes both through the using blocks, and
        /// hands the item to GetRibbonItem(SPListItem, int). The entry returned holds only strings,
        /// numbers and Guids, so it does not depend on the disposed web objects. A null result,
        /// meaning no usable Item elements, passes through as null.
        /// </summary>
        public static RibbonItem GetRibbonItem(int itemId, Guid listId, Guid webId, Guid siteId, int locale)
        {
            // Any failure inside is replaced by an SPException whose message names all five
            // arguments, for example an unknown list id, a missing item, a missing RenmeTo field
            // or malformed XML. The original exception is not attached to it.
            try
            {
                using (var siteCollection = new SPSite(siteId))
                {
                    using (var web = siteCollection.OpenWeb(webId))
                    {
                        // web.Lists[listId] and GetItemById throw when the id does not exist; the
                        // catch below turns that into the SPException.
                        var list = web.Lists[listId];
                        var item = list.GetItemById(itemId);
                        return GetRibbonItem(item, locale);
                    }
                }
            }
            catch
            {
                throw new SPException(string.Format("The specified ribbon item could not be found! (ItemID={0}, ListId={1}, WebId={2}, SiteId={3}, Locale={4})", itemId, listId, webId, siteId, locale));
            }
        }

        /// <summary>
        /// This method returns a ribbon item for the specified item (in the current locale).
        /// The locale should only be specified in special cases where an item lookup outside the current user's current locale is needed.
        /// This would likely be at render-time the correct locale is already selected (anonymous)
        /// but on events like edit or save, the current locale is already different (contributor).
        /// </summary>
        public static RibbonItem GetRibbonItem(SPListItem item, int locale)
        {
            // isTargetInlineHelp is false here, so entries with a blank scope still get the
            // GenericList default.
            var ribbonItems = RibbonItem.GetRibbonItems(item, false, locale);

            // Null means the item has no RenmeToXml value, empty XML or no Item elements. An empty
            // list, where every Item element was rejected, does not stop here; both lookups below
            // then give null.
            if (ribbonItems == null)
            {
                return null;
            }

            // lookup the value for this datum give the current locale (UI Culture)
            var ribbonItem = ribbonItems.FirstOrDefault(i => i.Locale == locale);
            // Example: entries with Locale 1031 and 0, asked for 1033, have no exact match, so the
            // Locale 0 entry is returned; asked for 1031, that entry wins. When several entries
            // share a locale, the first in XML order is returned.
            if (ribbonItem == null)
            {
                // fallback look for a value that is the default culture for backward compatibility
                // ribbonItem get automatically populated with the current locale so that it can be updated fully
                // but default to language neutral when building the model
                ribbonItem = ribbonItems.FirstOrDefault(i => i.Locale == 0);
            }

            return ribbonItem;
        }

        /// <summary>
        /// This method expects the item to be populated with consistent localized values (which is always the case at save events)
        /// isTargetInlineHelp is used to assign different defaults and does not filter based on that property
        /// </summary>
        public static List<RibbonItem> GetRibbonItems(SPListItem item, bool isTargetInlineHelp, int locale)
        {
            // Reads the shared fields once and checks whether the XML is still in the locale-less
            // form. It then builds one entry per Item element, keeping only those with both a link
            // and a title.
            var ribbonItems = new List<RibbonItem>();
            // Field ids are resolved through the parent list's field collection.
            // GetFieldByInternalName throws when a field is missing, so each RenmeTo field read
            // here must exist on the list.
            var managementListDefinitions = item.ParentList;
            string previousValues = "";

            // Returning null rather than an empty list is how callers learn there is no XML at
            // all.
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToXml").Id] == null)
            {
                return null;
            }

            // The metadata field is optional; without it every entry gets an empty Metadata string
            // and the computed properties return null or 0.
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] != null)
            {
                previousValues = item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id].ToString();
            }
            
            var xmlData = item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();
            // A field holding an empty string is treated like a missing one.
            if (string.IsNullOrEmpty(xmlData))
            {
                return null;
            }

            var itemsXml = new XmlDocument();
            // LoadXml throws XmlException on malformed text; the exception propagates to the
            // caller.
            itemsXml.LoadXml(xmlData);
                        
            // //Item matches Item elements at any depth, in document order. That order decides
            // which entry GetRibbonItem picks when locales repeat.
            var selectedItems = itemsXml.SelectNodes("//Item");
            if (selectedItems == null || selectedItems.Count == 0){
                return null;
            }

            string icon = "";
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToIcon").Id] != null)
            {
                // A URL field value is stored as the URL followed by a comma and a description;
                // SPFieldUrlValue splits it, and only the URL part is kept.
                icon = new SPFieldUrlValue(item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToIcon").Id].ToString()).Url;
            }

            // Size, Scope and Selector are read once and copied onto every entry from this item.
            // Blank fields leave empty strings, which the default step below replaces for Size and
            // for Scope only.
            string size = "";
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToSize").Id] != null)
            {
                size = item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToSize").Id].ToString();
            }

            string scope = "";
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToScope").Id] != null)
            {
                scope = item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToScope").Id].ToString();
            }

            string selector = "";
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToSelector").Id] != null)
            {
                selector = item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToSelector").Id].ToString();
            }

            // Permissions
            List<string> permissions = new List<string>();
            // When the field is blank the three Any values are used instead. A stored but empty
            // choice value gives an empty Permissions list.
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToPermissions").Id] != null)
            {
                SPFieldMultiChoiceValue permissionsList = new SPFieldMultiChoiceValue(item[item.Fields.GetFieldByInternalName("RenmeToPermissions").Id].ToString());
                // Choices are deduplicated while keeping their stored order; a stored value of A,
                // B, A gives the list A, B.
                for (int i = 0; i < permissionsList.Count; i++)
                {
                    if (!permissions.Contains(permissionsList[i]))
                    {
                        permissions.Add(permissionsList[i]);
                    }
                }
            }
            else
            {
                // default to everyone
                permissions.Add("AnyListPermission");
                permissions.Add("AnyPersonalPermission");
                permissions.Add("AnySiteSettingPermission");
            }

            // An invalid Guid is logged and leaves Guid.Empty, and parsing continues. A bad Locale
            // or GroupSequence attribute, by contrast, throws.
            Guid uniqueId = Guid.Empty;
            if (item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToUniqueId").Id] != null)
            {
                try
                {
                    uniqueId = new Guid(item[managementListDefinitions.Fields.GetFieldByInternalName("RenmeToUniqueId").Id].ToString());
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to convert RenmeToUniqueId field to a GUID.", ex);
                }
            }

            // determine if the data is migrating and still contains items with locale 0 but has been edited in the current locale (migrate to the current locale)
            bool IsRecentlyMigratedData = false;
            // Matches only an Item whose Locale attribute equals the requested LCID and whose
            // Title and Link attributes exist and are non-empty, since a comparison on an absent
            // attribute is false in XPath. A match means the XML already has content for this
            // locale, and no migration handling follows. The locale is an int, so the interpolated
            // expression stays well-formed.
            var anyNonCultureSensitiveItem = itemsXml.SelectSingleNode($"//Item[@Locale='{locale}' and @Title!='' and @Link!='']") as XmlElement;
            if (anyNonCultureSensitiveItem == null)
            {
                // check if any item is culture invariant (old value)
                anyNonCultureSensitiveItem = itemsXml.SelectSingleNode($"//Item[@Locale='']") as XmlElement;
                // if there are any non-culture sensitive items, then the data has not been migrated yet
                if (anyNonCultureSensitiveItem != null)
                {
                    // Example, asked for 1033 with Items [Locale='' Title='A' Link='x'] and
                    // [Locale='1031' Title='B' Link='y']: there is no 1033 match, and the first
                    // Item has an empty Locale, so the flag is set.
                    IsRecentlyMigratedData = true;
                }
            }

            XmlElement itemNode;
            string link;
            RibbonItem ribbonItem;
            for (int i = 0; i < selectedItems.Count; i++)
            {
                // SelectNodes on //Item returns only element nodes, so this cast holds.
                itemNode = (XmlElement)selectedItems[i];

                link = null;
                try
                {
                    // If Sanitize throws, the error and the raw link are logged and this Item is
                    // skipped; the remaining Items are still processed.
                    link = GeneralUtilities.Sanitize(itemNode.GetAttribute("Link"));
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(LoggingCategories.RibbonBuilder, string.Format("Unable to sanitize the link. [{0}]", itemNode.GetAttribute("Link")), ex);
                    continue;
                }

                // The object initializer runs after the constructor, so these values replace its
                // defaults. Group, Size and Scope may come back empty here and get their defaults
                // again below. Locale still holds the constructor's context-derived value and is
                // replaced inside the next block.
                ribbonItem = new RibbonItem
                {
                    Title = itemNode.GetAttribute("Title"),
                    Description = itemNode.GetAttribute("Description"),
                    Group = itemNode.GetAttribute("Group"),
                    Link = link,
                    Icon = icon,
                    Size = size,
                    Scope = scope,
                    Selector = selector,
                    Metadata = previousValues,
                    UniqueId = uniqueId,
                    Permissions = permissions,
                    RibbonProviderItemId = item.ID,
                    RibbonProviderListId = managementListDefinitions.ID,
                    RibbonProviderWebId = managementListDefinitions.ParentWeb.ID,
                    RibbonProviderSiteId = managementListDefinitions.ParentWeb.Site.ID,
                    RibbonProviderWebApplicationId = managementListDefinitions.ParentWeb.Site.WebApplication.Id,
                    RibbonProviderWebUrl = managementListDefinitions.ParentWeb.Url
                };
                // Entries without a link or a title are dropped without logging, so the returned
                // list may be shorter than the Item count, or empty.
                if (!string.IsNullOrEmpty(ribbonItem.Link) && !string.IsNullOrEmpty(ribbonItem.Title))
                {
                    // An empty or missing Locale attribute gives 0, the language-neutral value
                    // GetRibbonItem falls back to. int.Parse throws FormatException on non-numeric
                    // text, which ends the whole call.
                    if (string.IsNullOrEmpty(itemNode.GetAttribute("Locale")))
                    {
                        ribbonItem.Locale = 0;
                    }
                    else
                    {
                        ribbonItem.Locale = int.Parse(itemNode.GetAttribute("Locale"));
                    }
                    if (string.IsNullOrEmpty(itemNode.GetAttribute("GroupSequence")))
                    {
                        ribbonItem.GroupSequence = 0;
                    }
                    else
                    {
                        ribbonItem.GroupSequence = int.Parse(itemNode.GetAttribute("GroupSequence"));
                    }
                    if (string.IsNullOrEmpty(itemNode.GetAttribute("ShowInNewWindow")))
                    {
                        ribbonItem.ShowInNewWindow = false;
                    }
                    else
                    {
                        ribbonItem.ShowInNewWindow = bool.Parse(itemNode.GetAttribute("ShowInNewWindow"));
                    }
                    if (string.IsNullOrEmpty(itemNode.GetAttribute("Viewer")))
                    {
                        ribbonItem.Viewer = "Silverlight";
                    }
                    else
                    {
                        ribbonItem.Viewer = itemNode.GetAttribute("Viewer");
                    }

                    // do default value setting
                    if (string.IsNullOrEmpty(ribbonItem.Group))
                    {
                        ribbonItem.Group = "Help";
                    }
                    if (string.IsNullOrEmpty(ribbonItem.Size))
                    {
                        ribbonItem.Size = "Large";
                    }
                    // For inline-help targets a blank scope stays empty; all the other defaults
                    // apply to both kinds of target.
                    if (string.IsNullOrEmpty(ribbonItem.Scope) && !isTargetInlineHelp)
                    {
                        ribbonItem.Scope = SPListTemplateType.GenericList.ToString();
                    }

                    // Relabeling runs only while the migration flag is set. Entries move to the
                    // requested locale in document order until the first Locale 0 entry has moved,
                    // which clears the flag; later entries keep their parsed locale. Entries with
                    // a negative locale are never moved.
                    if (ribbonItem.Locale > 0 || (IsRecentlyMigratedData && ribbonItem.Locale == 0))
                    {
                        if (IsRecentlyMigratedData) 
                        {
                            if (ribbonItem.Locale == 0)
                            {
                                IsRecentlyMigratedData = false;
                            }

                            // Trace for the earlier example: the first Item has Locale 0, so the
                            // flag clears and the entry becomes 1033, while the second keeps 1031.
                            // Had the 1031 Item come first, it would also have become 1033 before
                            // the Locale 0 Item cleared the flag. GetRibbonItem's exact-locale
                            // lookup then finds the relabeled entry.
                            ribbonItem.Locale = locale;
                        }
                    }
                    ribbonItems.Add(ribbonItem);
                }
            }

            // Not null here, even when empty; the null returns above cover only a missing value,
            // empty XML or no Item elements.
            return ribbonItems;
        }
        #endregion

        /// <summary>
        /// Reads the metadata field of the item itself, not of the parent list, so the item must
        /// carry the RenmeToMetadataXml field.
        /// </summary>
        public static string GetMetadataValue(SPListItem item, string property)
        {
            string previousValues = "";
            if (item[item.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] != null)
            {
                previousValues = item[item.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id].ToString();
            }

            // A missing field value becomes an empty string, which the string overload turns into
            // null without parsing.
            return GetMetadataValue(previousValues, property);
        }

        /// <summary>
        /// Returns the text of the first element named property anywhere in the metadata. Example:
        /// '&lt;Metadata&gt;&lt;Sequence&gt;5&lt;/Sequence&gt;&lt;/Metadata&gt;' with Sequence
        /// gives 5, and with any absent name gives null. Empty metadata or an empty property name
        /// gives null without parsing.
        /// </summary>
        public static string GetMetadataValue(string metadata, string property)
        {
            if (string.IsNullOrEmpty(metadata) || string.IsNullOrEmpty(property))
            {
                return null;
            }

            // XDocument.Parse throws XmlException on malformed text. Nothing here catches it, so
            // callers, including the computed properties, receive it.
            var doc = XDocument.Parse(metadata);
            // The name carries no namespace, so elements in a namespace do not match. Value joins
            // all descendant text, so an element with child elements returns their combined text.
            var element = doc.Descendants(property).FirstOrDefault();
            if (element != null)
            {
                return element.Value;
            }

            return null;
        }

        /// <summary>
        /// Rewrites the item's metadata field in memory only. Nothing here calls Update, so the
        /// caller must save the item for the change to last.
        /// </summary>
        public static void SetMetadataValue(SPListItem item, string property, string value)
        {
            string previousValues = "";
            if (item[item.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] != null)
            {
                previousValues = item[item.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id].ToString();
            }

            // The field is given the reserialized document even when nothing changed, for example
            // when an empty value is set for an absent element.
            item[item.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] = SetMetadataValue(previousValues, property, value);
        }

        /// <summary>
        /// Edits one element and returns the whole document as text. Example: empty metadata with
        /// Sequence and 3 gives a Metadata root with one Sequence child holding 3. Calling again on
        /// that result with an empty value removes the child and leaves an empty Metadata element.
        /// </summary>
        public static string SetMetadataValue(string metadata, string property, string value)
        {
            XDocument doc = null;
            if (string.IsNullOrEmpty(metadata))
            {
                // A blank input starts from an empty Metadata root, so the add branch below has a
                // root to append to.
                doc = XDocument.Parse("<Metadata />");
            }
            else
            {
                doc = XDocument.Parse(metadata);
            }

            // Only the first element with this name is changed or removed; any later elements with
            // the same name stay as they are.
            var element = doc.Descendants(property).FirstOrDefault();
            if (element != null)
            {
                // An empty value means delete, so this method never stores an element with empty
                // text.
                if (string.IsNullOrEmpty(value))
                {
                    element.Remove();
                }
                else
                {
                    element.Value = value;
                }
            }
            else if (!string.IsNullOrEmpty(value))
            {
                // New elements are appended as the last child of the root. XElement throws when
                // property is not a valid XML name.
                doc.Root.Add(new XElement(property, value));
            }

            // XDocument.ToString writes indented XML without an XML declaration, so the stored
            // text can differ in layout from the input even when no element changed.
            return doc.ToString();
        }

        /// <summary>
        /// One selectable scope: Label is the resource text for Locale, and Group is the heading
        /// that GetStandardScopes sorts by first.
        /// </summary>
        public class ScopeInfo
        {
            public string Key { get; set; }
            public string Label { get; set; }
            public string Group { get; set; }
            public int Locale {  get; set; }

            public ScopeInfo(int locale, string group, string key, string label)
            {
                this.Locale = locale;
                this.Group = group;
                this.Key = key;
                this.Label = label;
            }
        }
        /// <summary>
        /// Same shape as ScopeInfo; Key holds a page element selector rather than a scope name.
        /// </summary>
        public class SelectorInfo
        {
            public string Key { get; set; }
            public string Label { get; set; }
            public string Group { get; set; }
            public int Locale { get; set; }

            public SelectorInfo(int locale, string group, string key, string label)
            {
                this.Locale = locale;
                this.Group = group;
                this.Key = key;
                this.Label = label;
            }
        }
        public class GroupInfo
        {
            public string Name { get; set; }
            public int Sequence { get; set; }

            public GroupInfo() { }
        }

        #region Standard Lists
        /// <summary>
        /// Each dictionary is filled once per locale on first request, under a lock on its cache
        /// (requests run at the same time), then the same cached instance is returned. Changes
        /// made by callers persist for later calls. Keys must stay unique, because Dictionary.Add
        /// throws on a duplicate.
        /// </summary>
        public static Dictionary<string, string> GetStandardListPermissions(int locale)
        {
            lock (_standardListPermissions)
            {
                // An empty dictionary is added first and filled when its Count is 0. The first
                // caller for a locale pays for the resource lookups, and later callers read the
                // cached entries.
                if (!_standardListPermissions.ContainsKey(locale)) { _standardListPermissions.Add(locale, new Dictionary<string, string>()); }
                if (_standardListPermissions[locale].Count == 0)
                {
                    // Twelve list-level keys. Each label is looked up under PermissionLabel_
                    // followed by the key, and the same keys reappear in
                    // GetStandardPermissionDescriptions.
                    _standardListPermissions[locale].Add("AddListItems", GeneralUtilities.GetResourceString("PermissionLabel_AddListItems", (uint)locale));
                    _standardListPermissions[locale].Add("ApproveItems", GeneralUtilities.GetResourceString("PermissionLabel_ApproveItems", (uint)locale));
                    _standardListPermissions[locale].Add("CancelCheckout", GeneralUtilities.GetResourceString("PermissionLabel_CancelCheckout", (uint)locale));
                    _standardListPermissions[locale].Add("CreateAlerts", GeneralUtilities.GetResourceString("PermissionLabel_CreateAlerts", (uint)locale));
                    _standardListPermissions[locale].Add("EditListItems", GeneralUtilities.GetResourceString("PermissionLabel_EditListItems", (uint)locale));
                    _standardListPermissions[locale].Add("DeleteListItems", GeneralUtilities.GetResourceString("PermissionLabel_DeleteListItems", (uint)locale));
                    _standardListPermissions[locale].Add("DeleteVersions", GeneralUtilities.GetResourceString("PermissionLabel_DeleteVersions", (uint)locale));
                    _standardListPermissions[locale].Add("ManageLists", GeneralUtilities.GetResourceString("PermissionLabel_ManageLists", (uint)locale));
                    _standardListPermissions[locale].Add("OpenItems", GeneralUtilities.GetResourceString("PermissionLabel_OpenItems", (uint)locale));
                    _standardListPermissions[locale].Add("ViewFormPages", GeneralUtilities.GetResourceString("PermissionLabel_ViewFormPages", (uint)locale));
                    _standardListPermissions[locale].Add("ViewListItems", GeneralUtilities.GetResourceString("PermissionLabel_ViewListItems", (uint)locale));
                    _standardListPermissions[locale].Add("ViewVersions", GeneralUtilities.GetResourceString("PermissionLabel_ViewVersions", (uint)locale));
                }
                return _standardListPermissions[locale];
            }
        }

        /// <summary>
        /// Same lazy per-locale fill as GetStandardListPermissions, for three personal-level keys,
        /// returning the cached dictionary itself.
        /// </summary>
        public static Dictionary<string, string> GetStandardPersonalPermissions(int locale)
        {
            lock (_standardPersonalPermissions)
            {
                if (!_standardPersonalPermissions.ContainsKey(locale)) { _standardPersonalPermissions.Add(locale, new Dictionary<string, string>()); }
                if (_standardPersonalPermissions[locale].Count == 0)
                {
                    _standardPersonalPermissions[locale].Add("ManagePersonalViews", GeneralUtilities.GetResourceString("PermissionLabel_ManagePersonalViews", (uint)locale));
                    _standardPersonalPermissions[locale].Add("AddDelPrivateWebParts", GeneralUtilities.GetResourceString("PermissionLabel_AddDelPrivateWebParts", (uint)locale));
                    _standardPersonalPermissions[locale].Add("UpdatePersonalWebParts", GeneralUtilities.GetResourceString("PermissionLabel_UpdatePersonalWebParts", (uint)locale));
                }
                return _standardPersonalPermissions[locale];
            }
        }

        /// <summary>
        /// Same pattern for eighteen site-level keys; labels come from PermissionLabel_ resources
        /// as above.
        /// </summary>
        public static Dictionary<string, string> GetStandardSiteSettingsPermissions(int locale)
        {
            lock (_standardSiteSettingsPermissions)
            {
                if (!_standardSiteSettingsPermissions.ContainsKey(locale)) { _standardSiteSettingsPermissions.Add(locale, new Dictionary<string, string>()); }
                if (_standardSiteSettingsPermissions[locale].Count == 0)
                {
                    _standardSiteSettingsPermissions[locale].Add("AddAndCustomizePages", GeneralUtilities.GetResourceString("PermissionLabel_AddAndCustomizePages", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ApplyStyleSheets", GeneralUtilities.GetResourceString("PermissionLabel_ApplyStyleSheets", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ApplyThemeAndBorder", GeneralUtilities.GetResourceString("PermissionLabel_ApplyThemeAndBorder", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("BrowseDirectories", GeneralUtilities.GetResourceString("PermissionLabel_BrowseDirectories", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("BrowseUserInfo", GeneralUtilities.GetResourceString("PermissionLabel_BrowseUserInfo", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("CreateGroups", GeneralUtilities.GetResourceString("PermissionLabel_CreateGroups", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("CreateSSCSite", GeneralUtilities.GetResourceString("PermissionLabel_CreateSSCSite", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("EditMyUserInfo", GeneralUtilities.GetResourceString("PermissionLabel_EditMyUserInfo", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("EnumeratePermissions", GeneralUtilities.GetResourceString("PermissionLabel_EnumeratePermissions", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ManageAlerts", GeneralUtilities.GetResourceString("PermissionLabel_ManageAlerts", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ManagePermissions", GeneralUtilities.GetResourceString("PermissionLabel_ManagePermissions", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ManageSubwebs", GeneralUtilities.GetResourceString("PermissionLabel_ManageSubwebs", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ManageWeb", GeneralUtilities.GetResourceString("PermissionLabel_ManageWeb", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("Open", GeneralUtilities.GetResourceString("PermissionLabel_Open", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("UseClientIntegration", GeneralUtilities.GetResourceString("PermissionLabel_UseClientIntegration", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("UseRemoteAPIs", GeneralUtilities.GetResourceString("PermissionLabel_UseRemoteAPIs", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ViewPages", GeneralUtilities.GetResourceString("PermissionLabel_ViewPages", (uint)locale));
                    _standardSiteSettingsPermissions[locale].Add("ViewUsageData", GeneralUtilities.GetResourceString("PermissionLabel_ViewUsageData", (uint)locale));
                }
                return _standardSiteSettingsPermissions[locale];
            }
        }

        /// <summary>
        /// Holds descriptions for exactly the union of the keys in the three label dictionaries (12
        /// list, 18 site, 3 personal), so any label key finds its description here. The resources
        /// are named PermissionDesc_ followed by the key.
        /// </summary>
        public static Dictionary<string, string> GetStandardPermissionDescriptions(int locale)
        {
            lock (_standardPermissionDescriptions)
            {
                if (!_standardPermissionDescriptions.ContainsKey(locale)) { _standardPermissionDescriptions.Add(locale, new Dictionary<string, string>()); }
                if (_standardPermissionDescriptions[locale].Count == 0)
                {
                    _standardPermissionDescriptions[locale].Add("AddListItems", GeneralUtilities.GetResourceString("PermissionDesc_AddListItems", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ApproveItems", GeneralUtilities.GetResourceString("PermissionDesc_ApproveItems", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("CancelCheckout", GeneralUtilities.GetResourceString("PermissionDesc_CancelCheckout", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("CreateAlerts", GeneralUtilities.GetResourceString("PermissionDesc_CreateAlerts", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("EditListItems", GeneralUtilities.GetResourceString("PermissionDesc_EditListItems", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("DeleteListItems", GeneralUtilities.GetResourceString("PermissionDesc_DeleteListItems", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("DeleteVersions", GeneralUtilities.GetResourceString("PermissionDesc_DeleteVersions", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ManageLists", GeneralUtilities.GetResourceString("PermissionDesc_ManageLists", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("OpenItems", GeneralUtilities.GetResourceString("PermissionDesc_OpenItems", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ViewFormPages", GeneralUtilities.GetResourceString("PermissionDesc_ViewFormPages", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ViewListItems", GeneralUtilities.GetResourceString("PermissionDesc_ViewListItems", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ViewVersions", GeneralUtilities.GetResourceString("PermissionDesc_ViewVersions", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("AddAndCustomizePages", GeneralUtilities.GetResourceString("PermissionDesc_AddAndCustomizePages", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ApplyStyleSheets", GeneralUtilities.GetResourceString("PermissionDesc_ApplyStyleSheets", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ApplyThemeAndBorder", GeneralUtilities.GetResourceString("PermissionDesc_ApplyThemeAndBorder", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("BrowseDirectories", GeneralUtilities.GetResourceString("PermissionDesc_BrowseDirectories", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("BrowseUserInfo", GeneralUtilities.GetResourceString("PermissionDesc_BrowseUserInfo", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("CreateGroups", GeneralUtilities.GetResourceString("PermissionDesc_CreateGroups", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("CreateSSCSite", GeneralUtilities.GetResourceString("PermissionDesc_CreateSSCSite", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("EditMyUserInfo", GeneralUtilities.GetResourceString("PermissionDesc_EditMyUserInfo", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("EnumeratePermissions", GeneralUtilities.GetResourceString("PermissionDesc_EnumeratePermissions", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ManageAlerts", GeneralUtilities.GetResourceString("PermissionDesc_ManageAlerts", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ManagePermissions", GeneralUtilities.GetResourceString("PermissionDesc_ManagePermissions", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ManageSubwebs", GeneralUtilities.GetResourceString("PermissionDesc_ManageSubwebs", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ManageWeb", GeneralUtilities.GetResourceString("PermissionDesc_ManageWeb", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("Open", GeneralUtilities.GetResourceString("PermissionDesc_Open", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("UseClientIntegration", GeneralUtilities.GetResourceString("PermissionDesc_UseClientIntegration", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("UseRemoteAPIs", GeneralUtilities.GetResourceString("PermissionDesc_UseRemoteAPIs", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ViewPages", GeneralUtilities.GetResourceString("PermissionDesc_ViewPages", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ViewUsageData", GeneralUtilities.GetResourceString("PermissionDesc_ViewUsageData", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("ManagePersonalViews", GeneralUtilities.GetResourceString("PermissionDesc_ManagePersonalViews", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("AddDelPrivateWebParts", GeneralUtilities.GetResourceString("PermissionDesc_AddDelPrivateWebParts", (uint)locale));
                    _standardPermissionDescriptions[locale].Add("UpdatePersonalWebParts", GeneralUtilities.GetResourceString("PermissionDesc_UpdatePersonalWebParts", (uint)locale));
                }
                return _standardPermissionDescriptions[locale];
            }
        }

        /// <summary>
        /// Unlike the permission getters, this returns a new list on each call. Callers can reorder
        /// or trim it without touching the cache, though the ScopeInfo objects themselves are
        /// shared with it.
        /// </summary>
        public static List<ScopeInfo> GetStandardScopes(int locale)
        {
            lock (_standardScopes)
            {
                if (!_standardScopes.ContainsKey(locale)) { _standardScopes.Add(locale, new List<ScopeInfo>()); }
                if (_standardScopes[locale].Count == 0)
                {
                    // Keys are the stored scope values, matched against the RenmeToScope field.
                    // "XMLForm" and "Posts" are labeled through differently named resources.
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "Tasks", GeneralUtilities.GetResourceString("ScopeLabel_Tasks", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "AnnouncementList", GeneralUtilities.GetResourceString("ScopeLabel_AnnouncementList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Libraries", "DocumentLibrary", GeneralUtilities.GetResourceString("ScopeLabel_DocumentLibrary", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Libraries", "PublishingPagesLibrary", GeneralUtilities.GetResourceString("ScopeLabel_PublishingPagesLibrary", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Pages", "PublishingPage", GeneralUtilities.GetResourceString("ScopeLabel_PublishingPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Libraries", "WebPageLibrary", GeneralUtilities.GetResourceString("ScopeLabel_WebPageLibrary", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Pages", "WebPage", GeneralUtilities.GetResourceString("ScopeLabel_WebPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "DiscussionBoard", GeneralUtilities.GetResourceString("ScopeLabel_DiscussionBoard", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "Events", GeneralUtilities.GetResourceString("ScopeLabel_Events", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "IssueTracking", GeneralUtilities.GetResourceString("ScopeLabel_IssueTracking", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "Survey", GeneralUtilities.GetResourceString("ScopeLabel_Survey", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "Contacts", GeneralUtilities.GetResourceString("ScopeLabel_Contacts", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "Links", GeneralUtilities.GetResourceString("ScopeLabel_Links", (uint)locale)));
                    // GenericList is the key matching the default Scope text set by the
                    // constructor and by GetRibbonItems.
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "GenericList", GeneralUtilities.GetResourceString("ScopeLabel_GenericList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Libraries", "XMLForm", GeneralUtilities.GetResourceString("ScopeLabel_FormsLibrary", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "Posts", GeneralUtilities.GetResourceString("ScopeLabel_BlogList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "Categories", GeneralUtilities.GetResourceString("ScopeLabel_BlogCategoriesList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "Comments", GeneralUtilities.GetResourceString("ScopeLabel_BlogCommentsList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "ExternalList", GeneralUtilities.GetResourceString("ScopeLabel_ExternalList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Settings", "SiteSettingsPage", GeneralUtilities.GetResourceString("ScopeLabel_SiteSettingsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Settings", "LibrarySettingsPage", GeneralUtilities.GetResourceString("ScopeLabel_LibrarySettingsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Settings", "ListSettingsPage", GeneralUtilities.GetResourceString("ScopeLabel_ListSettingsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "SiteContentsPage", GeneralUtilities.GetResourceString("ScopeLabel_SiteContentsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Settings", "ListPermissionsPage", GeneralUtilities.GetResourceString("ScopeLabel_ListPermissionsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Settings", "SitePermissionsPage", GeneralUtilities.GetResourceString("ScopeLabel_SitePermissionsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Settings", "PeopleAndGroupsPage", GeneralUtilities.GetResourceString("ScopeLabel_PeopleAndGroupsPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "MySitesAboutMePage", GeneralUtilities.GetResourceString("ScopeLabel_MySitesAboutMePage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "MySitesNewsfeedPage", GeneralUtilities.GetResourceString("ScopeLabel_MySitesNewsfeedPage", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Libraries", "MySiteDocumentLibrary", GeneralUtilities.GetResourceString("ScopeLabel_OneDrive", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Lists", "PromotedLinks", GeneralUtilities.GetResourceString("ScopeLabel_PromotedLinks", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "CommunityBadges", GeneralUtilities.GetResourceString("ScopeLabel_CommunityBadges", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "CommunityCategories", GeneralUtilities.GetResourceString("ScopeLabel_CommunityCategories", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "CommunityMembers", GeneralUtilities.GetResourceString("ScopeLabel_CommunityMembers", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "CommunityDiscussionBoard", GeneralUtilities.GetResourceString("ScopeLabel_CommunityDiscussionBoard", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "CommunityReportsList", GeneralUtilities.GetResourceString("ScopeLabel_CommunityReportsList", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "ProjectSitesPages", GeneralUtilities.GetResourceString("ScopeLabel_ProjectSitesPages", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "NintexPage", GeneralUtilities.GetResourceString("ScopeLabel_Nintex", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "RenmeTo", GeneralUtilities.GetResourceString("ScopeLabel_RenmeTo", (uint)locale)));
                    _standardScopes[locale].Add(new ScopeInfo(locale, "Other", "RenmeToWebPart", GeneralUtilities.GetResourceString("ScopeLabel_RenmeToWebPart", (uint)locale)));
                }
                // Sorted by Group, then Label, with the default culture-aware string comparison;
                // OrderBy is stable, so equal pairs keep their insertion order. Example: the group
                // Libraries comes before Lists, Other, Pages and Settings.
                return _standardScopes[locale].OrderBy(s => s.Group).ThenBy(s => s.Label).ToList();
            }
        }

        /// <summary>
        /// Selectors are cached, filled and copied the same way as scopes.
        /// </summary>
        public static List<SelectorInfo> GetStandardSelectors(int locale)
        {
            lock (_standardSelectors)
            {
                if (!_standardSelectors.ContainsKey(locale)) { _standardSelectors.Add(locale, new List<SelectorInfo>()); }
                if (_standardSelectors[locale].Count == 0)
                {
                    // Keys are selector strings for elements on the page. Some use :contains and
                    // :first, which go beyond standard CSS, so they work only with a selector
                    // engine that supports those extensions.
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", ".ms-acal-display", GeneralUtilities.GetResourceString("SelectorLabel_CalendarHeaderRange", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", ".ms-acal-apanel", GeneralUtilities.GetResourceString("SelectorLabel_CalendarsInView", (uint)locale)));
                    // Dots inside ids are escaped with a backslash so they are not read as class
                    // selectors. The verbatim strings keep the backslash exactly as written.
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", @"#Ribbon\.Calendar\.Calendar-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabCalendar", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", @"#Ribbon\.Calendar\.Events-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabEvents", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", @"#Ribbon\.Tasks-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabTasks", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", @"#Ribbon\.TasksList-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabTasksList", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", "td.ms-list-addnew:contains('this list')", GeneralUtilities.GetResourceString("SelectorLabel_DocumentManagement", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Libraries", @"#Ribbon\.Documents\.EditCheckout\.CheckIn-Medium", GeneralUtilities.GetResourceString("SelectorLabel_CheckInDocLibraryButton", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Libraries", @"#Ribbon\.Documents\.EditCheckout\.CheckOut-Medium", GeneralUtilities.GetResourceString("SelectorLabel_CheckOutDocLibraryButton", (uint)locale)));
                    // This label resource is also used in the Lists group above; the list allows
                    // repeated labels, and the two keys differ.
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Libraries", "td.ms-list-addnew:contains('Upload')", GeneralUtilities.GetResourceString("SelectorLabel_DocumentManagement", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Libraries", @"#Ribbon\.Library-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabLibrary", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Libraries", @"#Ribbon\.Document-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabFiles", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#searchInputBox", GeneralUtilities.GetResourceString("SelectorLabel_SearchBox", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#DeltaPlaceHolderLeftNavBar .ms-core-listMenu-verticalBox:nth-child(1)", GeneralUtilities.GetResourceString("SelectorLabel_SidebarLinks", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"a#createnewsite", GeneralUtilities.GetResourceString("SelectorLabel_SiteContentsSubsitesNewSubsite", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#ms-microbloginputbox", GeneralUtilities.GetResourceString("SelectorLabel_SiteNewsfeed", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#WPQ2-GettingStarted > div > span:first", GeneralUtilities.GetResourceString("SelectorLabel_GetStartedWithYourSite", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#RibbonContainer-TabRowRight", GeneralUtilities.GetResourceString("SelectorLabel_RibbonBarLinks", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#Ribbon\.RenmeTo\.HelpTab-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTab_RenmeTo", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @"#ctl00_site_share_button .ms-promotedActionButton-text", GeneralUtilities.GetResourceString("SelectorLabel_SiteShareButton", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", @".ms-core-listMenu-horizontalBox .ms-core-listMenu-root > li:first-child", GeneralUtilities.GetResourceString("SelectorLabel_TopMenuLinks", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @"#Ribbon\.WikiPageTab\.EditAndCheckout\.Checkout-Large", GeneralUtilities.GetResourceString("SelectorLabel_CheckOutPageButton", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @"#Ribbon\.EditingTools\.CPEditTab-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabFormatText", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @"#Ribbon\.EditingTools\.CPInsert-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabInsert", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @"#Ribbon\.WikiPageTab-title", GeneralUtilities.GetResourceString("SelectorLabel_RibbonTabPageWiki", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @".ms-webpartzone-cell .ms-webpart-chrome", GeneralUtilities.GetResourceString("SelectorLabel_WebPartContainer", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @".js-webpart-menuCell", GeneralUtilities.GetResourceString("SelectorLabel_WebPartMenu", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Pages", @".ms-viewheadertr.ms-vhltr th:nth-child(3)", GeneralUtilities.GetResourceString("SelectorLabel_WebPartSortFilterHeader", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", ".ms-listedit > tbody > tr:nth-child(3)", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsColumnSettings", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", ".ms-listeditnav > table > tbody > tr > td:nth-child(5)", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsCommunications", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", ".ms-listeditnav > table > tbody > tr > td:nth-child(1)", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsGeneralSettings", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", ".ms-listeditnav > table > tbody > tr > td:nth-child(3)", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPermissionManagement", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", ".ms-listedit > tbody > tr:nth-child(5)", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsViewsSettings", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", "a[href^='fldNew.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPageCreateColumn", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", "a[href^='ViewType.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPageCreateView", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", "td.ms-descriptiontext.ms-linksectionitemdescription >  a:contains('Delete this list')", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPageDeleteThisList", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", "a[href^='ListGeneralSettings.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPageListNameDescNav", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", "a[href^='/_layouts/RatingsSettings.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPageRatingSettings", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "ListSettings", "a[href^='LstSetng.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_ListSettingsPageVersioningSettings", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "LibrarySettings", "td.ms-descriptiontext.ms-linksectionitemdescription > a:contains('Delete this document library')", GeneralUtilities.GetResourceString("SelectorLabel_LibrarySettingsPageDeleteThisDocumentLibrary", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", "h1#pageTitle > span > span > span:contains('Site Settings')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsPageTitle", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Search')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSearch", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Site Administration')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSiteAdministration", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Site Collection Administration')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSiteCollectionAdministration", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Look and Feel')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSiteLookAndFeel", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Users and Permissions')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSiteUsersAndPermissions", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Galleries')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSiteWebDesignGalleries", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", ".ms-linksection-level1 td h3:contains('Site Actions')", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsSiteActions", (uint)locale)));
                    // GetLayoutsVersion is called while the cache fills, so its value is fixed
                    // into these keys for as long as the cache lives. href$= matches links whose
                    // address ends with the given path.
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", $"a[href$='/_layouts/{GeneralUtilities.GetLayoutsVersion()}/deleteweb.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsLinkDeleteThisSite", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", $"a[href$='/_layouts/{GeneralUtilities.GetLayoutsVersion()}/people.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsLinkPeopleAndGroups", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", $"a[href$='/_layouts/{GeneralUtilities.GetLayoutsVersion()}/savetmpl.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsLinkSaveSiteAsTemplate", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", $"a[href$='/_layouts/{GeneralUtilities.GetLayoutsVersion()}/user.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsLinkSitePermissions", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", $"a[href$='/_layouts/{GeneralUtilities.GetLayoutsVersion()}/navoptions.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsLinkTreeView", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", @"#Ribbon\.Permission\.Add\.NewGroup-Large", GeneralUtilities.GetResourceString("SelectorLabel_CreateGroupButton", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", @"#Ribbon\.Permission\.Modify\.RemovePerms-Large", GeneralUtilities.GetResourceString("SelectorLabel_RemoveUserPermissionsButton", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", ".ms-vl-apptile:not(#apptile-appadd)", GeneralUtilities.GetResourceString("SelectorLabel_SiteContentsApps", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", "#appsTable .ms-vl-sectionHeaderRow:nth-child(1) > .ms-alignRight", GeneralUtilities.GetResourceString("SelectorLabel_SiteContentsHeaderLinks", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", "#appsTable .ms-vl-sectionHeader h2:contains('Subsites')", GeneralUtilities.GetResourceString("SelectorLabel_SiteContentsSubsites", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", "#apptile-appadd", GeneralUtilities.GetResourceString("SelectorLabel_SiteContentsAddAnApp", (uint)locale)));

                    // These two keys differ only in the onclick prefix they match, and they are
                    // placed in different groups.
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Lists", "a.ms-lstItmLinkAnchor.ms-ellipsis-a[onclick^='ShowECBMenuForTr']:first", GeneralUtilities.GetResourceString("SelectorLabel_ListItemEllipsis", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Libraries", "a.ms-lstItmLinkAnchor.ms-ellipsis-a[onclick^='OpenCalloutAndSelectItem']:first", GeneralUtilities.GetResourceString("SelectorLabel_LibraryItemDocumentEllipsis", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "SiteSettings", "a[href$='/_layouts/15/designgallery.aspx']", GeneralUtilities.GetResourceString("SelectorLabel_SiteSettingsLinkChangeTheLook", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", ".ms-navedit-editSpan", GeneralUtilities.GetResourceString("SelectorLabel_NavigationBarsEditLinks", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", ".ms-csrlistview-controldiv > .ms-pivotControl-container", GeneralUtilities.GetResourceString("SelectorLabel_ViewsSelector", (uint)locale)));

                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", "#O365_MainLink_NavMenu", GeneralUtilities.GetResourceString("SelectorLabel_SuiteBar_NavMenu", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", ".o365cs-nav-navMenu > div", GeneralUtilities.GetResourceString("SelectorLabel_SuiteBar_NavMenu_Tiles", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", "#O365_MainLink_Settings", GeneralUtilities.GetResourceString("SelectorLabel_SuiteBar_Settings", (uint)locale)));
                    _standardSelectors[locale].Add(new SelectorInfo(locale, "Other", "#O365_MainLink_Me", GeneralUtilities.GetResourceString("SelectorLabel_SuiteBar_Me", (uint)locale)));
                }
                // Returns a sorted copy of the cached list, by Group and then Label, as for
                // scopes.
                return _standardSelectors[locale].OrderBy(s => s.Group).ThenBy(s => s.Label).ToList();
            }
        }
        #endregion
    }
}
