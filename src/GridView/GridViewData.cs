/*
 * Turns the items of a SharePoint list into rows of a caller-supplied DataTable for a grid view,
 * and builds the distinct-value tables that column filter dropdowns need. FillDataTable reads each
 * item in Title order. It expands each item into one row per matching locale entry of its XML
 * field and, when asked, one row per scope or selector, filling the shared columns through
 * PopulateCoreFields. The permission, scope and selector columns hold display labels from
 * GetPermissions, GetScopes and GetSelectors, joined with ", ". GetFilterDataTable runs
 * FillDataTable first and then splits those joined labels apart again, so both depend on the same
 * comma separator.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SharePoint;
using System.Text.RegularExpressions;
using System.Xml;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.GridView {
    /// <summary>
    /// Has only static members and keeps no state; every method writes into the DataTable it is
    /// given, which must already define each column the methods assign, such as Id, __spId, Title,
    /// Locale and Viewer, since DataRow throws on an unknown column name.
    /// </summary>
    public class GridViewData {

        //This method clears all entries of the supplied DataTable, queries the list to fill
        //a DataTable with all rows, and then inspects those rows for the unique values of the filterField
        //parameter. Those unique values are then added to the DataTable until all unique values are 
        //accounted for. This is intended to be used with the SPGridView's allowFiltering setting - where
        //a dropdownfiltercontrol is placed in a column header, and that dropdownfiltercontrol requires the
        //list of all available values in order to display the dropdown list's items.
        public static void GetFilterDataTable(SPList list, string locale, DataTable data, string filterField, bool expandScopes, bool expandSelectors, string source) {
            // FillDataTable only appends rows, so without this clear a second call would mix in
            // rows left from an earlier fill.
            data.Rows.Clear();

            // The full item rows serve only as the source of distinct values; for any filterField
            // other than the three handled below, these full rows are left in place as the result.
            FillDataTable(list, locale, expandScopes, expandSelectors, source, data);

            var scopes = new List<string>();
            var selectors = new List<string>();
            var permissions = new List<string>();
            // Only these three columns hold comma-joined lists; values are gathered from all three
            // on every row even though just one list is used afterwards.
            if (filterField == "RenmeToPermissions" || filterField == "RenmeToScope" || filterField == "RenmeToSelector") {
                // Reading through DefaultView means any RowFilter already set on the table limits
                // which rows contribute values.
                for (int i = 0; i < data.DefaultView.Count; i++) {
                    DataRowView row = data.DefaultView[i];

                    if (row["RenmeToScope"] != null) {
                        // Splitting on ',' and trimming undoes the ", " join made during the fill,
                        // e.g. "Edit, View" gives "Edit" and "View"; empty pieces are dropped and
                        // each label is kept once.
                        string[] rowScopes = row["RenmeToScope"].ToString().Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

                        foreach (string s in rowScopes) {
                            if (!scopes.Contains(s.Trim())) {
                                scopes.Add(s.Trim());
                            }
                        }
                    }

                    if (row["RenmeToSelector"] != null) {
                        string[] rowSelectors = row["RenmeToSelector"].ToString().Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

                        foreach (string s in rowSelectors) {
                            if (!selectors.Contains(s.Trim())) {
                                selectors.Add(s.Trim());
                            }
                        }
                    }

                    if (row["RenmeToPermissions"] != null) {
                        string[] rowPermissions = row["RenmeToPermissions"].ToString().Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

                        foreach (string s in rowPermissions) {
                            if (!permissions.Contains(s.Trim())) {
                                permissions.Add(s.Trim());
                            }
                        }
                    }

                }

                // The full rows are discarded here so the table ends up holding only one row per
                // distinct value.
                data.Rows.Clear();
                // The values are sorted before their rows are added, so the dropdown lists them in
                // order.
                scopes.Sort();
                selectors.Sort();
                permissions.Sort();
                if (filterField == "RenmeToPermissions") {
                    foreach (string s in permissions) {
                        // Each new row starts with every column at its default and gets only the
                        // filtered column set, e.g. three distinct permissions yield three rows.
                        DataRow row = data.Rows.Add(new object[] { });
                        row["RenmeToPermissions"] = s;
                    }
                }
                else if (filterField == "RenmeToScope") {
                    foreach (string s in scopes) {
                        DataRow row = data.Rows.Add(new object[] { });
                        row["RenmeToScope"] = s;
                    }
                }
                else if (filterField == "RenmeToSelector") {
                    foreach (string s in selectors) {
                        DataRow row = data.Rows.Add(new object[] { });
                        row["RenmeToSelector"] = s;
                    }
                }
            }
            
        }

        //This method queries a list and adds rows to the supplied DataTable for each entry in the list - one for
        //each locale version matching the requested locale, repeated per scope or selector when those are expanded.
        public static void FillDataTable(SPList list, string locale, bool expandScopes, bool expandSelectors, string source, DataTable dt) {
            // "0" is treated the same as no locale, so it selects the default entries below rather
            // than a locale numbered zero.
            if (locale == "0") {
                locale = "";
            }

            // This number only chooses the language of the looked-up labels; a non-numeric locale
            // string makes int.Parse throw and no rows are added.
            int defaultLocale = GeneralUtilities.GetDefaultLocale();
            if (!string.IsNullOrEmpty(locale)) {
                defaultLocale = int.Parse(locale);
            }

            SPQuery query = new SPQuery();
            // CAML ordering by Title ascending sets the order in which items, and so their rows,
            // are appended.
            query.Query = "<OrderBy><FieldRef Name=\"Title\" Ascending=\"true\" /></OrderBy>";
            foreach (SPListItem item in list.GetItems(query)) {
                var scopes = new List<string>();
                var selectors = new List<string>();

                if (item[item.Fields.GetFieldByInternalName("RenmeToScope").Id] != null) {
                    scopes = GetScopes(defaultLocale, item[item.Fields.GetFieldByInternalName("RenmeToScope").Id].ToString());
                }

                // The selector field is checked for existence first, so lists without it still
                // fill, with selectors left empty.
                if (item.Fields.ContainsFieldWithStaticName("RenmeToSelector") && item[item.Fields.GetFieldByInternalName("RenmeToSelector").Id] != null) {
                    selectors = GetSelectors(defaultLocale, item[item.Fields.GetFieldByInternalName("RenmeToSelector").Id].ToString());
                }

                // multiValues is the same list object as scopes or selectors, not a copy, and sets
                // how many times the loop below runs; when both flags are set, expandSelectors
                // wins and isMulti is true.
                var multiValues = scopes;
                var isMulti = expandScopes;
                if (expandSelectors) {
                    multiValues = selectors;
                    isMulti = expandSelectors;
                }

                // Because of that shared list, adding "None" here also puts "None" into scopes or
                // selectors, so an item with no values still produces rows and shows "None" in
                // that column.
                if (multiValues.Count == 0) {
                    multiValues.Add("None");
                }

                //Row will be added for each Scope/Selector combination
                for (int i = 0; i < multiValues.Count; i++) {
                    // The XML field is read and parsed again on every pass, so each expanded scope
                    // or selector value gets the same set of locale entries.
                    var xmlDoc = new XmlDocument();
                    XmlNodeList xmlNodes = null;
                    string value = item[list.Fields.GetFieldByInternalName("RenmeToXml").Id]?.ToString();
                    if (!string.IsNullOrEmpty(value)) {
                        xmlDoc.LoadXml(value);
                        xmlNodes = xmlDoc.SelectNodes("//Item");
                    }
                    // Items with no XML or no Item elements get one row per pass from list fields
                    // alone, and only when no locale is requested; with a specific locale such
                    // items produce no rows.
                    if (string.IsNullOrEmpty(value) || xmlNodes == null || xmlNodes.Count == 0) {
                        if (string.IsNullOrEmpty(locale)) {
                            DataRow row = dt.Rows.Add(new object[] { });
                            PopulateCoreFields(locale, row, item, source);
                            if (scopes.Count > 0) {
                                // Indexing by i is valid only when this list is the one driving
                                // the loop; with both flags set the selectors drive it and the
                                // scopes are joined.
                                if (expandScopes && !expandSelectors) {
                                    row["RenmeToScope"] = scopes[i];
                                }
                                else {
                                    row["RenmeToScope"] = string.Join(", ", scopes.ToArray());
                                }
                            }
                            if (selectors.Count > 0) {
                                if (expandSelectors) {
                                    row["RenmeToSelector"] = selectors[i];
                                }
                                else {
                                    row["RenmeToSelector"] = string.Join(", ", selectors.ToArray());
                                }
                            }
                        }

                        if (!isMulti) {
                            //Only process the first scope or selector
                            break;
                        }
                    }
                    else {
                        foreach (XmlElement node in xmlNodes) {
                            // When a specific locale is requested, default entries are skipped.
                            // When no locale is requested, entries with an empty locale or one
                            // tagged "Default" are kept.
                            if ((node.GetAttribute("Locale") == "Default" || node.GetAttribute("Locale") == "") && locale != "") {
                                continue;
                            }
                            else {
                                // Worked through: with locale "1033", entries tagged "1033" are
                                // kept while "Default", empty and "1036" are skipped; with no
                                // locale, only untagged and "Default" entries pass, since any
                                // other tag fails this test.
                                if (node.GetAttribute("Locale") != locale && node.GetAttribute("Locale") != "Default") {
                                    continue;
                                }
                            }

                            // Each kept entry adds its own row, so one item can yield entries
                            // times values rows, e.g. two matching entries and three expanded
                            // scopes give six rows.
                            DataRow row = dt.Rows.Add(new object[] { });
                            PopulateCoreFields(locale, row, item, source);
                            if (scopes.Count > 0) {
                                if (expandScopes && !expandSelectors) {
                                    row["RenmeToScope"] = scopes[i];
                                }
                                else {
                                    row["RenmeToScope"] = string.Join(", ", scopes.ToArray());
                                }
                            }
                            if (selectors.Count > 0) {
                                if (expandSelectors) {
                                    row["RenmeToSelector"] = selectors[i];
                                }
                                else {
                                    row["RenmeToSelector"] = string.Join(", ", selectors.ToArray());
                                }
                            }
                            // Entry attributes replace the Title set by PopulateCoreFields; an
                            // absent attribute is stored as an empty string, because GetAttribute
                            // returns "" when the attribute is missing.
                            row["Title"] = node.GetAttribute("Title");
                            row["Description"] = node.GetAttribute("Description");
                            row["Group"] = node.GetAttribute("Group");
                            row["Link"] = node.GetAttribute("Link");
                            if (string.IsNullOrEmpty(node.GetAttribute("ShowInNewWindow"))) {
                                row["ShowInNewWindow"] = false;
                            }
                            else {
                                // bool.Parse accepts only "true" or "false" in any letter case and
                                // throws on anything else, ending the fill with an exception.
                                row["ShowInNewWindow"] = bool.Parse(node.GetAttribute("ShowInNewWindow"));
                            }
                            if (string.IsNullOrEmpty(node.GetAttribute("Viewer"))) {
                                row["Viewer"] = "DefaultVideo";
                            }
                            else {
                                // Known viewer keys are swapped for display labels; any other
                                // value is stored as given.
                                var viewer = node.GetAttribute("Viewer");
                                if (viewer == "Html5") {
                                    viewer = "HTML 5";
                                }
                                else if (viewer == "DefaultVideo") {
                                    viewer = "Default Video Player";
                                }
                                else if (viewer == "FLV") {
                                    viewer = "FLV Video Player";
                                }
                                else if (viewer == "Flash") {
                                    viewer = "Flash Player";
                                }
                                else if (viewer == "WindowsMedia") {
                                    viewer = "Windows Media Player";
                                }
                                else if (viewer == "Quicktime") {
                                    viewer = "Quicktime Video Player";
                                }
                                else if (viewer == "YouTube") {
                                    viewer = "YouTube Video";
                                }
                                else if (viewer == "EmbedOrObject") {
                                    viewer = "Custom EMBED or OBJECT Tag";
                                }
                                else if (viewer == "WebPage") {
                                    viewer = "Web Page";
                                }
                                row["Viewer"] = viewer;
                            }
                            // Entries with no Locale attribute are labelled "Default", which
                            // matches the filter above, where an empty tag and "Default" are
                            // treated alike.
                            if (string.IsNullOrEmpty(node.GetAttribute("Locale"))) {
                                row["Locale"] = "Default";
                            }
                            else {
                                row["Locale"] = node.GetAttribute("Locale");
                            }
                        }

                        if (!isMulti) {
                            //Only process the first scope or selector
                            break;
                        }
                    }
                }

            };

            if (string.IsNullOrEmpty(locale) || locale == "0") {
                locale = GeneralUtilities.GetResourceString("Locale_DefaultLabel");
            }
        }

        /// <summary>
        /// Writes the columns that every row of an item shares, whatever its locale entry or scope;
        /// callers may overwrite Title afterwards. Id and __spId both receive the item ID, and
        /// __source records the caller's source string.
        /// </summary>
        private static void PopulateCoreFields(string locale, DataRow row, SPListItem item, string source) {
            // The locale is parsed again here by the same rule as in FillDataTable, and it only
            // selects the language of the permission labels.
            int localeId = GeneralUtilities.GetDefaultLocale();
            if (!string.IsNullOrEmpty(locale)) {
                localeId = int.Parse(locale);
            }

            row["Id"] = item.ID;
            row["__spId"] = item.ID;
            row["Title"] = item.Title; 
            row["Created"] = (System.DateTime)item[SPBuiltInFieldId.Created];
            row["Modified"] = (System.DateTime)item[SPBuiltInFieldId.Modified];
            row["__source"] = source;
            int sequence = 0;
            // Sequence is set only when the metadata parses as a positive integer; otherwise the
            // column keeps its default, e.g. "0" or "abc" leave it unset.
            if (int.TryParse(RibbonItem.GetMetadataValue(item, "Sequence"), out sequence)) {
                if (sequence > 0) {
                    row["Sequence"] = sequence;
                }
            }
            if (item[item.Fields.GetFieldByInternalName("RenmeToIcon").Id] != null) {
                // SPFieldUrlValue splits the stored "url, description" text so that only the URL
                // part is kept.
                row["RenmeToIcon"] = new SPFieldUrlValue(item[item.Fields.GetFieldByInternalName("RenmeToIcon").Id].ToString()).Url;
            }
            string iconSize = "";
            if (item[item.Fields.GetFieldByInternalName("RenmeToSize").Id] != null) {
                iconSize = item[item.Fields.GetFieldByInternalName("RenmeToSize").Id].ToString();
            }
            if (!string.IsNullOrEmpty(iconSize)) {
                // The stored size is spliced into a resource key, e.g. a size of "Large" reads the
                // resource named IconSize_Large_ShortLabel.
                row["RenmeToSize"] = GeneralUtilities.GetResourceString("IconSize_" + iconSize + "_ShortLabel");
            }
            if (item[item.Fields.GetFieldByInternalName("RenmeToPermissions").Id] != null) {
                row["RenmeToPermissions"] = GetPermissions(localeId, item[item.Fields.GetFieldByInternalName("RenmeToPermissions").Id].ToString());
            }
            if (item[item.Fields.GetFieldByInternalName("RenmeToUniqueId").Id] != null) {
                row["RenmeToUniqueId"] = item[item.Fields.GetFieldByInternalName("RenmeToUniqueId").Id].ToString();
            }
            
        }

        /// <summary>
        /// Returns the permission choices as one ", "-joined string of localized labels: "Unknown"
        /// when the field is empty, and an empty string when no choice matches a known permission.
        /// </summary>
        private static string GetPermissions(int locale, string permission) {
            if (string.IsNullOrEmpty(permission)) { return "Unknown"; }

            // SPFieldMultiChoiceValue parses SharePoint's multi-choice field text into its
            // separate choices.
            var value = new SPFieldMultiChoiceValue(permission);
            var values = new List<string>();
            var standardListPermissions = RibbonItem.GetStandardListPermissions(locale);
            var standardPersonalPermissions = RibbonItem.GetStandardPersonalPermissions(locale);
            var standardSiteSettingsPermissions = RibbonItem.GetStandardSiteSettingsPermissions(locale);
            // Each choice is looked up in the list, personal and site-settings tables in that
            // order, and the first match wins; choices found in none of them are dropped.
            for (int i = 0; i < value.Count; i++) {
                if (standardListPermissions.ContainsKey(value[i])) {
                    values.Add(standardListPermissions[value[i]]);
                }
                else if (standardPersonalPermissions.ContainsKey(value[i])) {
                    values.Add(standardPersonalPermissions[value[i]]);
                }
                else if (standardSiteSettingsPermissions.ContainsKey(value[i])) {
                    values.Add(standardSiteSettingsPermissions[value[i]]);
                }
            }
            // Sorting comes before the "Any ..." labels, which are each inserted at index 0, so
            // the last one inserted ends up first; e.g. raw text naming AnyListPermission and
            // AnyPersonalPermission gives "Any Personal Permission, Any List Permission" followed
            // by the sorted labels.
            values.Sort();
            if (values.Count > 0) {
                // These are substring tests on the raw field text, and they run only when at least
                // one choice matched a table.
                if (permission.Contains("AnyListPermission")) {
                    values.Insert(0, "Any List Permission");
                }
                if (permission.Contains("AnyListSettingPermission")) {
                    values.Insert(0, "Any List Setting Permission");
                }
                if (permission.Contains("AnyPersonalPermission")) {
                    values.Insert(0, "Any Personal Permission");
                }
                if (permission.Contains("AnySiteSettingPermission")) {
                    values.Insert(0, "Any Site Setting Permission");
                }
            }
            return string.Join(", ", values.ToArray());
        }

        /// <summary>
        /// Maps raw scope choices to labels for the locale. Standard labels come first in sorted
        /// order, then any unrecognized raw values, also sorted; e.g. two standard scopes and one
        /// custom value give the two labels followed by the custom text. An empty field yields the
        /// single entry "Unknown".
        /// </summary>
        private static List<string> GetScopes(int locale, string scope) {
            if (string.IsNullOrEmpty(scope)) { return new List<string>() { "Unknown" }; }

            var scopeObjs = new SPFieldMultiChoiceValue(scope);
            var scopes = new List<string>();
            var tempscopes = new List<string>();
            var standardScopes = RibbonItem.GetStandardScopes(locale);
            for (int i = 0; i < scopeObjs.Count; i++) {
                // Both regular-expression choices share one resource label, which is added at most
                // once; standard labels are not de-duplicated in this way.
                if (scopeObjs[i] == "RegularExpression" || scopeObjs[i] == "RegularExpressionInlineHelp") {
                    var value = GeneralUtilities.GetResourceString("ScopeLabel_RegularExpression", (uint)locale);
                    if (!scopes.Contains(value)) {
                        scopes.Add(value);
                    }
                }
                else {
                    if (standardScopes.Any(s => s.Key == scopeObjs[i])) {
                        scopes.Add(standardScopes.First(s => s.Key == scopeObjs[i]).Label);
                    }
                    else {
                        tempscopes.Add(scopeObjs[i]);
                    }
                }

            }
            scopes.Sort();
            tempscopes.Sort();
            scopes.AddRange(tempscopes);
            
            return scopes;
        }

        /// <summary>
        /// Works like GetScopes, except each raw choice first passes through
        /// InlineHelpItem.FixInvalidSelector; the returned value is what gets matched against the
        /// standard selector keys, and what is kept when nothing matches.
        /// </summary>
        private static List<string> GetSelectors(int locale, string selector) {
            if (string.IsNullOrEmpty(selector)) { return new List<string>() { "Unknown" }; }

            var selectorObjs = new SPFieldMultiChoiceValue(selector);
            var selectors = new List<string>();
            var tempSelectors = new List<string>();
            var standardSelectors = RibbonItem.GetStandardSelectors(locale);
            for (int i = 0; i < selectorObjs.Count; i++) {                
                string fixedValue = InlineHelpItem.FixInvalidSelector(selectorObjs[i]);
                if (standardSelectors.Any(s => s.Key == fixedValue)) {
                    selectors.Add(standardSelectors.First(s => s.Key == fixedValue).Label);
                }
                else {
                    tempSelectors.Add(fixedValue);
                }

            }
            selectors.Sort();
            tempSelectors.Sort();
            selectors.AddRange(tempSelectors);

            return selectors;
        }
    }
}
