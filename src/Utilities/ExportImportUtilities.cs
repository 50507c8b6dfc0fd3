using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using System.Xml;

namespace ZentaRel.RenmeTo.Utilities
{
    internal class ExportImportUtilities
    {
        internal enum ExportFormat
        {
            XML,
            CSV
        }
        
        /// <summary>
        /// Exports all of the ribbons configured as a CSV
        /// </summary>
        /// <param name="ribbonsList">The SPList object that contains the RenmeTo ribbons collection.</param>
        /// <param name="locales">A comma delimited list of Locales to be exported.  
        /// This is an arbitrary list of locale values and does not need to include locales that actually exist.</param>
        /// <returns>A CSV string containing all of the exported language variations of RenmeTo configurations</returns>
        internal static string ExportAsCsv(SPList ribbonsList, string locales, List<int> items)
        {
            List<string> selectedLocales = new List<string>();
       
            List<string> lines = new List<string>();

            if (!String.IsNullOrEmpty(locales))
            {
                // Split keeps empty and space-padded entries, so "1033, 1036" selects " 1036" with
                // a leading space, which no locale will equal.
                selectedLocales = locales.Split(new char[] { ',' }).ToList();
            }

            List<string> columns = new List<string>();
            columns.Add("Title");
            columns.Add("Modified");
            columns.Add("Created");
            columns.Add("UniqueId");
            columns.Add("Group");
            columns.Add("Locale");
            columns.Add("Size");
            columns.Add("Link");
            columns.Add("Description");
            columns.Add("ShowInNewWindow");
            columns.Add("Viewer");
            columns.Add("Icon");
            columns.Add("TabScope");
            columns.Add("Selector");
            columns.Add("Permissions");
            columns.Add("MetadataXML");
            // Header order defines the column order every row must follow.
            lines.Add(GeneralUtilities.Csvify(columns));

            foreach (SPListItem ribbonsItem in ribbonsList.Items)
            {
                // A null or empty id list exports every item in the list.
                if (items == null || items.Count <= 0 || items.Contains(ribbonsItem.ID))
                {
                    var line = ExportAsCsv(selectedLocales, ribbonsItem);
                    // Items that produce no lines are skipped so the output has no blank rows; a
                    // list with no matches returns the header line only.
                    if (!String.IsNullOrEmpty(line) && !String.IsNullOrEmpty(line.Trim()))
                    {
                        lines.Add(line);
                    }
                }
            }

            // Lines are joined with CRLF; the last line has no trailing newline.
            return String.Join("\r\n", lines.ToArray());
        }

        
        /// <summary>
        /// Exports all of the ribbons configured as an XML document
        /// </summary>
        /// <param name="ribbonsList">The SPList object that contains the RenmeTo ribbons collection.</param>
        /// <param name="locales">A comma delimited list of Locales to be exported.  
        /// This is an arbitrary list of locale values and does not need to include locales that actually exist.</param>
        internal static XmlDocument ExportAsXml(SPList ribbonsList, string locales, List<int> items)
        {
            List<string> selectedLocales = new List<string>();
            List<string> availableLocales = new List<string>();

            // The default label and the installed language LCIDs are gathered here and passed
            // along for each item.
            availableLocales.Add(GeneralUtilities.GetResourceString("Locale_DefaultLabel"));
            foreach (SPLanguage language in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                availableLocales.Add(language.LCID.ToString(CultureInfo.InvariantCulture));
            }
            if (!String.IsNullOrEmpty(locales))
            {
                selectedLocales = locales.Split(new char[] { ',' }).ToList();
            }

            XmlDocument xmlDoc = new XmlDocument();
            // The single RenmeTo root is what Import later searches with //RibbonItem.
            xmlDoc.AppendChild(xmlDoc.CreateElement("RenmeTo"));

            foreach (SPListItem ribbonsItem in ribbonsList.Items)
            {
                if (items == null || items.Count <= 0 || items.Contains(ribbonsItem.ID))
                {
                    ExportAsXml(selectedLocales, availableLocales, xmlDoc, ribbonsItem);
                }
            }

            return xmlDoc;
        }

        /// <summary>
        /// Exports a single ribbon item as an XML document
        /// </summary>
        /// <param name="item">The SPListItem object that contains the RenmeTo ribbons collection item.</param>
        /// <param name="locales">A comma delimited list of Locales to be exported.  
        /// This is an arbitrary list of locale values and does not need to include locales that actually exist.</param>
        internal static XmlDocument ExportItem(SPListItem item, string locales)
        {
            List<string> selectedLocales = new List<string>();
            List<string> availableLocales = new List<string>();

            availableLocales.Add(GeneralUtilities.GetResourceString("Locale_DefaultLabel"));
            foreach (SPLanguage language in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                availableLocales.Add(language.LCID.ToString(CultureInfo.InvariantCulture));
            }
            if (!String.IsNullOrEmpty(locales))
            {
                selectedLocales = locales.Split(new char[] { ',' }).ToList();
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateElement("RenmeTo"));

            ExportAsXml(selectedLocales, availableLocales, xmlDoc, item);

            return xmlDoc;
        }
        
        
        /// <summary>
        /// Creates a copy of the specified RenmeTo RibbonList item.
        /// </summary>
        /// <param name="item"></param>
        internal static void CopyItem(SPListItem item)
        {
            // A null locale list exports every locale, so the copy carries all language
            // variations.
            var xmlDoc = ExportItem(item, null);
            XmlNodeList ribbonItems = xmlDoc.SelectNodes("//RibbonItem");
            // Rename all copies.
            foreach (XmlElement ribbonItem in ribbonItems)
            {
                // New unique id
                ribbonItem.SetAttribute("RenmeToUniqueId", Guid.NewGuid().ToString());
                ribbonItem.SetAttribute("Title", ribbonItem.GetAttribute("Title") + " (Copy)");

                // Rename all copies
                XmlNodeList items = ribbonItem.SelectNodes("RenmeToXml/Items/Item");
                foreach (XmlElement copyItem in items)
                {
                    copyItem.SetAttribute("Title", copyItem.GetAttribute("Title") + " (Copy)");
                }
            }
            int addCount, changeCount;
            // Imported with merge semantics into the same list as the source; the hub site falls
            // back to the current context inside Import.
            Import(item.ParentList, xmlDoc, false, null, out addCount, out changeCount);
        }


        #region Export Utility Functions


        /// <summary>
        /// Exports an SPListItem to CSV.
        /// </summary>
        /// <param name="item">An SPListItem containing a ribbon item.</param>
        /// <returns>A String containing the CSV export of the SPListItem.</returns>
        private static string ExportAsCsv(List<string> selectedLocales, SPListItem item)
        {
            SPList ribbonsList = item.ParentList;
            
            List<string> lines = new List<string>();
            
            // An item with no RenmeToXml value yields no lines at all, even though its list
            // columns are filled.
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToXml").Id] != null)
            {
                string xml = item[ribbonsList.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                // "//Item" selects Item elements at any depth of the stored XML, one CSV line per
                // matching locale entry.
                foreach (XmlElement localeItemElement in xmlDoc.SelectNodes("//Item"))
                {
                    if (selectedLocales == null || selectedLocales.Count == 0)
                    {
                        // We are exporting everything.
                        var localeLine = ExportAsCsv(item, localeItemElement);
                        if (!String.IsNullOrEmpty(localeLine) && !String.IsNullOrEmpty(localeLine.Trim()))
                        {
                            lines.Add(localeLine);
                        }
                    }
                    else 
                    {
                        // We need to check the locale before exporting.
                        string localeItemLocale = localeItemElement.GetAttribute("Locale");

                        // Cleanup the locale id if needed
                        if (localeItemLocale == "0" || localeItemLocale.ToLower() == "default" || localeItemLocale.ToLower() == GeneralUtilities.GetResourceString("Locale_DefaultLabel").ToLower())
                        {
                            localeItemLocale = "";
                        }

                        // An item is written once for each selected locale it matches, so
                        // duplicate or equivalent entries in the selection (for example "0" and
                        // "default") export the same locale more than once.
                        foreach(string localeToCheck in selectedLocales)
                        {
                            // Check that they match.
                            bool isMatch = (localeItemLocale == localeToCheck);

                            // Check to see if the default locale is desired.
                            if (localeToCheck == "0" ||
                                    localeToCheck.ToLower() == "default" ||
                                    localeToCheck.ToLower() == GeneralUtilities.GetResourceString("Locale_DefaultLabel").ToLower())
                            {
                                // If neither match and the desired locale is the default locale, set is so they will match.
                                if (!isMatch && localeItemLocale == "")
                                {
                                    isMatch = true;
                                }
                            }
                            // If we still match, go ahead and export them as equals.
                            if (isMatch == true)
                            {
                                var localeLine = ExportAsCsv(item, localeItemElement);
                                if (!String.IsNullOrEmpty(localeLine) && !String.IsNullOrEmpty(localeLine.Trim()))
                                {
                                    lines.Add(localeLine);
                                }
                            }
                        }
                    }
                }
            }
            // Null instead of an empty string lets the caller drop items with no matching locale.
            if (lines.Count == 0)
            { 
                return null;
            }
            return String.Join("\r\n", lines.ToArray());
        }
        
        
        /// <summary>
        /// Exports an SPListItem to CSV.
        /// </summary>
        /// <param name="item">An SPListItem containing a ribbon item.</param>
        /// <returns>A String containing the CSV export of the SPListItem.</returns>
        private static string ExportAsCsv(SPListItem item, XmlElement localeItemElement)
        {
            SPList ribbonsList = item.ParentList;

            List<string> values = new List<string>();

            // A blank per-locale Title falls back to the item's own Title column, which may itself
            // be null.
            if (String.IsNullOrEmpty(localeItemElement.GetAttribute("Title")))
            {
                // Use the generic Title
                if (item[ribbonsList.Fields.GetFieldByInternalName("Title").Id] != null)
                {
                    values.Add(item[ribbonsList.Fields.GetFieldByInternalName("Title").Id].ToString());
                }
                else
                {
                    values.Add(null);
                }
            }
            else
            {
                values.Add(localeItemElement.GetAttribute("Title"));
            }
            // Modified and Created use the server's current culture for ToString, so the text in
            // the file depends on that culture.
            values.Add(item[SPBuiltInFieldId.Modified].ToString());
            values.Add(item[SPBuiltInFieldId.Created].ToString());
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToUniqueId").Id] != null)
            {
                values.Add(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToUniqueId").Id].ToString());
            }
            else
            {
                values.Add(null);
            }
            // Value order must stay in step with the header columns built in the public
            // ExportAsCsv; adding a column means adding it in both places.
            values.Add(localeItemElement.GetAttribute("Group"));
            values.Add(localeItemElement.GetAttribute("Locale"));
            
            // Get the values of the other Fields of the SPListItem.
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSize").Id] != null)
            {
                values.Add(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSize").Id].ToString());
            }
            else
            {
                values.Add(null);
            }
            
            values.Add(localeItemElement.GetAttribute("Link"));

            values.Add(localeItemElement.GetAttribute("Description"));
            
            values.Add(localeItemElement.GetAttribute("ShowInNewWindow"));
            values.Add(localeItemElement.GetAttribute("Viewer"));

            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToIcon").Id] != null)
            {
                // You have to create an SPFieldUrlValue element type in order to get the url out for the RenmeToIcon field.
                SPFieldUrlValue fieldUrlValue = new SPFieldUrlValue(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToIcon").Id].ToString());
                values.Add(fieldUrlValue.Url);
            }
            else
            {
                values.Add(null);
            }

            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToScope").Id] != null)
            {
                values.Add(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToScope").Id].ToString());
            }
            else
            {
                values.Add(null);
            }

            // Selector is the only column that is checked for existence first, so lists without it
            // still export, with an empty cell.
            if (ribbonsList.Fields.ContainsFieldWithStaticName("RenmeToSelector") && item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSelector").Id] != null)
            {
                values.Add(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSelector").Id].ToString());
            }
            else
            {
                values.Add(null);
            }

            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToPermissions").Id] != null)
            {
                values.Add(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToPermissions").Id].ToString());
            }
            else
            {
                values.Add(null);
            }
            
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] != null)
            {
                values.Add(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id].ToString());
            }
            else
            {
                values.Add(null);
            }
            
            
            return GeneralUtilities.Csvify(values);
        }
        
        
        /// <summary>
        /// Appends a RibbonItem node for the specified SPListItem to the XML document.
        /// </summary>
        private static void ExportAsXml(List<string> selectedLocales, List<string> availableLocales, XmlDocument xmlDoc, SPListItem item)
        {
            SPList ribbonsList = item.ParentList;
            
            // Create the Ribbon node
            XmlElement ribbonItemElement = xmlDoc.CreateElement("RibbonItem");
            
            ribbonItemElement.SetAttribute("Modified", item[SPBuiltInFieldId.Modified].ToString());
            ribbonItemElement.SetAttribute("Created", item[SPBuiltInFieldId.Created].ToString());
            
            // For some odd reason, the value stored in the RenmeToIcon field is url+",iconalt"
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToIcon").Id] != null)
            {
                // You have to create an SPFieldUrlValue element type in order to get the url out for the RenmeToIcon field.
                SPFieldUrlValue fieldUrlValue = new SPFieldUrlValue(item[ribbonsList.Fields.GetFieldByInternalName("RenmeToIcon").Id].ToString());
                ribbonItemElement.SetAttribute("RenmeToIcon", fieldUrlValue.Url);
            }
            // Get the values of the other Fields of the SPListItem.
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSize").Id] != null)
            {
                ribbonItemElement.SetAttribute("RenmeToSize", item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSize").Id].ToString());
            }
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToScope").Id] != null)
            {
                ribbonItemElement.SetAttribute("RenmeToScope", item[ribbonsList.Fields.GetFieldByInternalName("RenmeToScope").Id].ToString());
            }
            if (ribbonsList.Fields.ContainsFieldWithStaticName("RenmeToSelector") && item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSelector").Id] != null)
            {
                ribbonItemElement.SetAttribute("RenmeToSelector", item[ribbonsList.Fields.GetFieldByInternalName("RenmeToSelector").Id].ToString());
            }
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] != null)
            {
                ribbonItemElement.SetAttribute("RenmeToMetadataXml", item[ribbonsList.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id].ToString());
            }
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToPermissions").Id] != null)
            {
                ribbonItemElement.SetAttribute("RenmeToPermissions", item[ribbonsList.Fields.GetFieldByInternalName("RenmeToPermissions").Id].ToString());
            }
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToUniqueId").Id] != null)
            {
                ribbonItemElement.SetAttribute("RenmeToUniqueId", item[ribbonsList.Fields.GetFieldByInternalName("RenmeToUniqueId").Id].ToString());
            }
            if (item[ribbonsList.Fields.GetFieldByInternalName("Title").Id] != null)
            {
                ribbonItemElement.SetAttribute("Title", item[ribbonsList.Fields.GetFieldByInternalName("Title").Id].ToString());
            }

            // Create the Xml Node that will contain all of the Information
            XmlElement renmeToXmlNodeElement = xmlDoc.CreateElement("RenmeToXml");
            ribbonItemElement.AppendChild(renmeToXmlNodeElement);
            
            bool hasLocales = false;
            if (item[ribbonsList.Fields.GetFieldByInternalName("RenmeToXml").Id] != null)
            {
                string xml = item[ribbonsList.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();

                // With no locale filter the stored XML is copied verbatim, root element included,
                // so Import receives exactly the stored block.
                if (selectedLocales.Count == 0)
                {
                    // We are exporting everything.
                    renmeToXmlNodeElement.InnerXml = xml;
                    hasLocales = true;
                }
                else
                {
                    // We need to check the locale before exporting.
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(xml);
                    // Matching Item elements are gathered under an Items root, as the stored XML has them.
                    String localeXml = null;
                    
                    foreach (XmlElement localeItemElement in xDoc.SelectNodes("//Item"))
                    {
                        string localeItemLocale = localeItemElement.GetAttribute("Locale");
                        
                        // Cleanup the locale id if needed
                        if (localeItemLocale == "0" || localeItemLocale.ToLower() == "default" || localeItemLocale.ToLower() == GeneralUtilities.GetResourceString("Locale_DefaultLabel").ToLower())
                        {
                            localeItemLocale = "";
                        }

                        foreach(string localeToCheck in selectedLocales)
                        {
                            // Check that they match.
                            bool isMatch = (localeItemLocale == localeToCheck);

                            // Check to see if the default locale is desired.
                            if (localeToCheck == "0" ||
                                    localeToCheck.ToLower() == "default" ||
                                    localeToCheck.ToLower() == GeneralUtilities.GetResourceString("Locale_DefaultLabel").ToLower())
                            {
                                // If neither match and the desired locale is the default locale, set is so they will match.
                                if (!isMatch && localeItemLocale == "")
                                {
                                    isMatch = true;
                                }
                            }
                            
                            // If we still match, go ahead and export them as equals.
                            if (isMatch == true)
                            {
                                // An Item that matches several selected locales is appended once
                                // per match.
                                localeXml += localeItemElement.OuterXml;
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(localeXml))
                    {
                        renmeToXmlNodeElement.InnerXml = "<Items>" + localeXml + "</Items>";
                        hasLocales = true;
                    }
                }
            }

            // RibbonItems with no RenmeToXml, or none of the selected locales, are built but
            // never attached, so they are left out of the export.
            if (hasLocales == true && xmlDoc.DocumentElement != null)
            {
                // We add the node to the main xml document.
                xmlDoc.DocumentElement.AppendChild(ribbonItemElement);
            }
        }
        #endregion


        #region Import Utility Functions

        /// <summary>
        /// Imports the contents of the specified XML document.
        /// </summary>
        /// <param name="ribbonsList">The SPList object that contains the RenmeTo ribbons collection.</param>
        /// <param name="xmlDoc">An XmlDocument object that contains the RenmeTo ribbons data to import.</param>
        /// <param name="overwriteExisting">True to overwrite existing ribbons, false to merge data where possible.</param>
        /// <param name="addCount">An output integer reference that returns the ount of items added by this method call.</param>
        /// <param name="changeCount">An output integer reference that returns the count of items changed by this method call.</param>
        internal static void Import(SPList ribbonsList, XmlDocument xmlDoc, bool overwriteExisting, SPSite contentHubSite, out int addCount, out int changeCount)
        {
            // Initialize
            addCount = 0;
            changeCount = 0;
            
            if (xmlDoc == null)
            {
                return;
            }

            // Falls back to the current request's site collection; outside a request context it
            // stays null and links are left as they are.
            if (contentHubSite == null && SPContext.Current != null)
            {
                contentHubSite = SPContext.Current.Site;
            }
            
            bool updateItem = false;
            XmlNodeList ribbonItems = xmlDoc.SelectNodes("//RibbonItem");
            if (ribbonItems != null)
            {
                foreach (XmlElement ribbonItem in ribbonItems)
                {
                    updateItem = false;
                    SPListItem ribbonsItem = null;

                    string uniqueId = ribbonItem.GetAttribute("RenmeToUniqueId");
                    bool isExisting = false;
                    if (!String.IsNullOrEmpty(uniqueId))
                    {
                        SPQuery query = new SPQuery();
                        // Matches on RenmeToUniqueId with the id XML-escaped so quotes or angle
                        // brackets in the attribute cannot break the CAML; RowLimit 1 means only
                        // the first match is ever updated when duplicates exist.
                        query.Query = String.Format("<Where><Eq><FieldRef Name='{1}' /><Value Type='Text'>{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(uniqueId), "RenmeToUniqueId");
                        query.RowLimit = 1;
                        SPListItemCollection items = ribbonsList.GetItems(query);
                        if (items != null && items.Count > 0)
                        {
                            ribbonsItem = items[0];
                            // isExisting is set true here when an existing list item matched the unique
                            // id, and later that case is what increments changeCount rather than
                            // addCount.
                            isExisting = true;
                        }
                    }
                    if (ribbonsItem == null)
                    {
                        // No id, or no match for it, creates a new list item that keeps the
                        // imported id (an empty one when the attribute is missing), so a later
                        // import of the same file finds and reuses it.
                        ribbonsItem = ribbonsList.AddItem();
                        ribbonsItem["RenmeToUniqueId"] = ribbonItem.GetAttribute("RenmeToUniqueId");
                        
                        updateItem = true;
                    }

                    var innerXml = String.Empty;

                    var xmlElement = ribbonItem.SelectSingleNode("RenmeToXml") as XmlElement;
                    if (xmlElement != null)
                    {
                        innerXml = xmlElement.InnerXml;
                    }

                    var xmlField = ribbonsList.Fields.GetFieldByInternalName("RenmeToXml").Id;

                    // Attributes are written for new items always and for matched items only when
                    // overwriting; empty attributes never clear existing values.
                    if ((isExisting == false || overwriteExisting == true))
                    {
                        if (!String.IsNullOrEmpty(ribbonItem.GetAttribute("Title")))
                        {
                            ribbonsItem[SPBuiltInFieldId.Title] = ribbonItem.GetAttribute("Title");
                        }
                        if (!String.IsNullOrEmpty(ribbonItem.GetAttribute("RenmeToIcon")))
                        {
                            ribbonsItem[ribbonsList.Fields.GetFieldByInternalName("RenmeToIcon").Id] = new SPFieldUrlValue()
                            {
                                Url = FixLinkForContentHub(contentHubSite, ribbonItem.GetAttribute("RenmeToIcon"))
                            };
                            
                        }
                        if (!String.IsNullOrEmpty(ribbonItem.GetAttribute("RenmeToSize")))
                        {
                            ribbonsItem[ribbonsList.Fields.GetFieldByInternalName("RenmeToSize").Id] = ribbonItem.GetAttribute("RenmeToSize");
                        }
                        if (!String.IsNullOrEmpty(ribbonItem.GetAttribute("RenmeToMetadataXml")))
                        {
                            ribbonsItem[ribbonsList.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] = ribbonItem.GetAttribute("RenmeToMetadataXml");
                        }
                        if (!String.IsNullOrEmpty(ribbonItem.GetAttribute("RenmeToScope")))
                        {
                            ribbonsItem[ribbonsList.Fields.GetFieldByInternalName("RenmeToScope").Id] = ribbonItem.GetAttribute("RenmeToScope");
                        }
                        if (ribbonsList.Fields.ContainsFieldWithStaticName("RenmeToSelector") && !String.IsNullOrEmpty(ribbonItem.GetAttribute("RenmeToSelector")))
                        {
                            ribbonsItem[ribbonsList.Fields.GetFieldByInternalName("RenmeToSelector").Id] = ribbonItem.GetAttribute("RenmeToSelector");
                        }
                        if (!String.IsNullOrEmpty(ribbonItem.GetAttribute("RenmeToPermissions")))
                        {
                            ribbonsItem[ribbonsList.Fields.GetFieldByInternalName("RenmeToPermissions").Id] = ribbonItem.GetAttribute("RenmeToPermissions");
                        }
                        // Replaces the stored locale XML with the imported block wholesale; the
                        // merge below only reads this field back when overwriteExisting is false.
                        ribbonsItem[xmlField] = innerXml;

                        updateItem = true;
                    }
                    
                    string originalXml = null;
                    if (ribbonsItem[xmlField] != null && !String.IsNullOrEmpty(ribbonsItem[xmlField].ToString()))
                    {
                        originalXml = ribbonsItem[xmlField].ToString();
                    }
                    // With no stored XML there is nothing to merge, so the imported block is taken
                    // as it stands.
                    if (overwriteExisting == false && String.IsNullOrEmpty(originalXml))
                    {
                        ribbonsItem[xmlField] = innerXml;

                        updateItem = true;
                    }
                    else if (overwriteExisting == false)
                    {
                        // Merge & Append XML
                        XmlDocument storedXmlDoc = new XmlDocument();
                        storedXmlDoc.LoadXml(originalXml);

                        XmlDocument importedXmlDoc = new XmlDocument();
                        importedXmlDoc.LoadXml(innerXml);

                        // Find any missing locales and add them in.
                        XmlNodeList locNodes = importedXmlDoc.SelectNodes("//Item");
                        if (locNodes != null)
                        {
                            foreach (XmlElement locNode in locNodes)
                            {
                                // Only import items that have both Title and URL filled in.
                                if (!String.IsNullOrEmpty(locNode.GetAttribute("Link")) && !String.IsNullOrEmpty(locNode.GetAttribute("Title")))
                                {
                                    string locale = locNode.GetAttribute("Locale");
                                    XmlElement matchingNode = null;
                                    foreach (XmlElement existingNode in storedXmlDoc.SelectNodes("//Item"))
                                    {
                                        // Existing Items with no Locale attribute never match, so
                                        // an imported Item with an empty locale is still appended
                                        // beside them.
                                        if (existingNode.HasAttribute("Locale") && existingNode.GetAttribute("Locale") == locale)
                                        {
                                            matchingNode = existingNode;
                                            break;
                                        }
                                    }

                                    if (matchingNode == null)
                                    {
                                        var currentNode = storedXmlDoc.CreateElement("Item");
                                        foreach (XmlAttribute attr in locNode.Attributes)
                                        {
                                            currentNode.SetAttribute(attr.Name, attr.Value);
                                        }

                                        currentNode.SetAttribute("Link", FixLinkForContentHub(contentHubSite, currentNode.GetAttribute("Link")));
                                        if (storedXmlDoc.DocumentElement != null)
                                        {
                                            storedXmlDoc.DocumentElement.AppendChild(currentNode);
                                        }
                                        
                                        updateItem = true;
                                        
                                    }
                                }
                            }
                        }

                        // Written back even when nothing was appended, which re-serialises the
                        // stored XML.
                        ribbonsItem[xmlField] = storedXmlDoc.OuterXml;
                    }

                    // Runs on every path so links in the stored XML are rewritten too, not just
                    // the newly merged ones; the item is saved only if the rewrite changed the
                    // text.
                    string originXml = ribbonsItem[xmlField] as string;
                    string updatedXml = FixLinksForContentHub(contentHubSite, originXml);
                    if (updatedXml != originXml)
                    {
                        ribbonsItem[xmlField] = updatedXml;
                        updateItem = true;
                    }


                    // Update is skipped when nothing was written, so re-importing identical data
                    // counts neither as added nor changed.
                    if (updateItem == true)
                    {
                        ribbonsItem.Update();

                        if (isExisting == true)
                        {
                            changeCount++;
                        }
                        else
                        {
                            addCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the Link attributes of the item nodes in the specified XML for the content hub site.
        /// </summary>
        private static string FixLinksForContentHub(SPSite contentHubSite, string xml)
        {
            // Null or empty XML is returned unchanged, and so is any XML when there is no hub
            // site; without that guard LoadXml would throw on empty input.
            if (String.IsNullOrEmpty(xml) || contentHubSite == null)
            {
                return xml;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            if (doc.DocumentElement != null)
            {
                // Only direct children of the root element are visited, and the loop casts each
                // child to XmlElement, so the stored XML is expected to hold element children
                // only.
                foreach (XmlElement xNode in doc.DocumentElement.ChildNodes)
                {
                    if (xNode.HasAttribute("Link"))
                    {
                        xNode.SetAttribute("Link", FixLinkForContentHub(contentHubSite, xNode.GetAttribute("Link")));
                    }

                }
            }
            return doc.OuterXml;
        }
        
        /// <summary>
        /// Replaces the site collection token in the specified link with the content hub site's path.
        /// </summary>
        private static string FixLinkForContentHub(SPSite contentHubSite, string link)
        {
            if (contentHubSite == null || String.IsNullOrEmpty(link))
            {
                return link;
            }

            // When imported from another site collection, the paths alone won't work.  Use our character to make it work.
            if (link.ToLower().Contains("//~sitecollection/"))
            {
                // TrimEnd stops a root site collection ("/") from producing a double slash: "/"
                // trims to "" and the result starts with "/".
                link = contentHubSite.MakeFullUrl(Regex.Replace(link, "//~sitecollection/", m => contentHubSite.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/", RegexOptions.IgnoreCase));
            }
            else if (link.ToLower().Contains("~sitecollection/"))
            {
                link = Regex.Replace(link, "~sitecollection/", m => contentHubSite.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/", RegexOptions.IgnoreCase);
            }

            return link;
        }

        #endregion

    }
}
