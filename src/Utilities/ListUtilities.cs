/*
 * Finds, and on request creates, the hidden help-items list in a site collection's root web, and
 * resolves or builds folder paths inside a list. The FetchOrCreate overloads use the caller's
 * rights and may create the list, while the Fetch overloads reopen the site elevated and only look
 * it up. All of them go through the private worker, which tries the list URL, then the title, then
 * creation. GetFolder stands apart from the list helpers.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ZentaRel.RenmeTo.Utilities
{
    class ListUtilities
    {
        /// <summary>
        /// Returns null without a request context instead of throwing.
        /// </summary>
        public static SPList FetchOrCreateHelpProviderList()
        {
            if (SPContext.Current == null) return null;

            return FetchOrCreateHelpProviderList(SPContext.Current.Site);
        }

        /// <summary>
        /// Works in the root web under the current user's rights, so creating the list needs those
        /// rights there.
        /// </summary>
        public static SPList FetchOrCreateHelpProviderList(SPSite site)
        {
            return FetchOrCreateHelpProviderList(site.RootWeb, true);
        }

        /// <summary>
        /// Lookup-only counterpart that never creates the list; it returns null without a request
        /// context or when the list is absent.
        /// </summary>
        public static SPList FetchHelpProviderList()
        {
            if (SPContext.Current == null) return null;
            SPList ribbonList = null;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // A new SPSite is opened inside the elevated block so the list is read with the
                // elevated identity; the context site keeps the caller's rights. It stays open, since
                // the returned list belongs to its root web.
                SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone);
                ribbonList = FetchOrCreateHelpProviderList(site.RootWeb, false);
            });
            return ribbonList;
        }

        /// <summary>
        /// Same elevated lookup for a given site; the caller's SPSite supplies only its ID and
        /// zone.
        /// </summary>
        public static SPList FetchHelpProviderList(SPSite site)
        {

            SPList ribbonList = null;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // The site stays open, since the returned list belongs to its root web.
                SPSite elevatedSite = new SPSite(site.ID, site.Zone);
                ribbonList = FetchOrCreateHelpProviderList(elevatedSite.RootWeb, false);
            });
            return ribbonList;
        }

        /// <summary>
        /// Both lookup failures are only logged. With create false the result is the found list or
        /// null; with create true a missing list is made with the same URL and title the lookups
        /// use, so later calls find it by URL.
        /// </summary>
        private static SPList FetchOrCreateHelpProviderList(SPWeb web, bool create)
        {
            SPList ribbonList = null;
            try
            {
                // GetList throws rather than returning null when nothing is at the URL, which is
                // why it sits in a try block.
                ribbonList = web.GetList(SPUrlUtility.CombineUrl(web.ServerRelativeUrl, "Lists/RenmeToHelpItems"));
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.General, "FetchOrCreateHelpProviderList(): Unable to locate list using URL, attempting to use title.", ex);
                try
                {
                    // The title indexer also throws when no list has that title; that is caught
                    // and logged below.
                    ribbonList = web.Lists["RenmeTo Help Items"];
                    if (ribbonList != null) LoggingService.LogMessage(LoggingCategories.General, "FetchOrCreateHelpProviderList(): Located ribbon list using title.");
                }
                catch (Exception titleEx)
                {
                    LoggingService.LogError(LoggingCategories.General, "FetchOrCreateHelpProviderList(): Unable to locate ribbon list using title.", titleEx);
                }
            }
            if (ribbonList != null) return ribbonList;
            if (create == false) return null;

            // Needed because this may create the list and fields from a GET request; the web's
            // earlier value is put back once the list is made.
            bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            try
            {
                Guid listGuid = web.Lists.Add("RenmeTo Help Items", "", "Lists/RenmeToHelpItems", null, (int)SPListTemplateType.GenericList, null, SPListTemplate.QuickLaunchOptions.Off);
                SPList newribbonList = web.Lists[listGuid];
                // Each field comes from fixed XML with a fixed ID and reuses its name as static
                // and display name, so the columns carry the same IDs in every site. The options
                // add each one to all content types and, except the unique-id field, to the
                // default view.
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"Note\" DisplayName=\"{0}\" Required=\"TRUE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" NumLines=\"6\" RichText=\"FALSE\" Sortable=\"FALSE\" ID=\"{{0668e70c-0fe7-4134-8bad-dc09d19175e2}}\" />", "RenmeToXml"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"URL\" DisplayName=\"{0}\" Required=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Format=\"Hyperlink\" ID=\"{{88181938-6f87-456a-b705-e541aef0ee50}}\" />", "RenmeToIcon"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);
                // Size is a required dropdown of Small, Medium and Large defaulting to Large; the
                // two MultiChoice fields that follow are created with no choices.
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"Choice\" DisplayName=\"{0}\" Required=\"TRUE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Format=\"Dropdown\" FillInChoice=\"FALSE\" ID=\"{{6013d7c8-5d1d-494b-a5de-985437da6ce6}}\"><Default>Large</Default><CHOICES><CHOICE>Small</CHOICE><CHOICE>Medium</CHOICE><CHOICE>Large</CHOICE></CHOICES></Field>", "RenmeToSize"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"MultiChoice\" DisplayName=\"{0}\" Required=\"FALSE\" FromBaseType=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Format=\"Dropdown\" FillInChoice=\"FALSE\" ID=\"{{4fccde1f-981d-4de2-adc3-c2bbb9d2c866}}\"></Field>", "RenmeToScope"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"MultiChoice\" DisplayName=\"{0}\" Required=\"FALSE\" FromBaseType=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Format=\"Dropdown\" FillInChoice=\"FALSE\" ID=\"{{D858922E-07E3-4F63-BC80-CD9F2220FB2B}}\"></Field>", "RenmeToPermissions"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"Text\" DisplayName=\"{0}\" Required=\"TRUE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Sortable=\"FALSE\" ID=\"{{887CF561-9164-4D90-B9BA-5088C0B74075}}\" />", "RenmeToUniqueId"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint);
                newribbonList.Fields.AddFieldAsXml(string.Format("<Field Name=\"{0}\" StaticName=\"{0}\" Type=\"Note\" DisplayName=\"{0}\" Required=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" NumLines=\"6\" RichText=\"FALSE\" Sortable=\"FALSE\" ID=\"{{669EC9C5-994E-4770-84EE-30099BF493AA}}\" />", "RenmeToMetadataXml"), true, SPAddFieldOptions.AddToAllContentTypes | SPAddFieldOptions.AddFieldInternalNameHint | SPAddFieldOptions.AddFieldToDefaultView);
                // Keeps the list out of search crawling and hides it from the site's list pages.
                newribbonList.NoCrawl = true;
                newribbonList.Hidden = true;
                newribbonList.Update();
                return newribbonList;
            }
            catch (Exception ex)
            {
                // Creation errors are logged and become a null result.
                LoggingService.LogError(LoggingCategories.ListProvisioning, "Error creating RenmeTo Help Items list.", ex);
                return null;
            }
            finally
            {
                web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Resolves folderUrl under the list's root folder and creates each missing level. Null or
        /// empty returns the root folder. For "a/b/c/" the path is trimmed to "a/b/c" and the loop
        /// checks "/a", "/a/b", "/a/b/c" in turn, creating only the missing ones, and returns the
        /// last.
        /// </summary>
        public static SPFolder GetFolder(SPList targetList, string folderUrl)
        {
            if (string.IsNullOrEmpty(folderUrl))
            {
                return targetList.RootFolder;
            }
            SPFolder folder = targetList.ParentWeb.GetFolder(targetList.RootFolder.Url + "/" + folderUrl);
            // if the target folder doesn't exist and folderUrl is not empty
            // we need to create the whole hierarchy of folders...
            if (!folder.Exists)
            {
                // The list setting is saved and stays on afterward.
                if (!targetList.EnableFolderCreation)
                {
                    // Enable folder creation
                    targetList.EnableFolderCreation = true;
                    targetList.Update();
                }

                // Make sure there's no leading or trailing '/' in the url
                string trimmedUrl = folderUrl.Trim('/');
                //parent folder of the target item
                string[] folders = trimmedUrl.Split('/');
                string currenSubFolderUrl = string.Empty;
                for (int i = 0; i < folders.Length; i++)
                {
                    currenSubFolderUrl = currenSubFolderUrl + "/" + folders[i];
                    folder = targetList.ParentWeb.GetFolder(targetList.RootFolder.Url + currenSubFolderUrl);
                    if (!folder.Exists)
                    {
                        // we create a new folder.  To do that we use the SPList.Items.Add method
                        // with a normal document since SPFolder actually uses SPListItem.  We could also
                        // have uploaded the document into folderUrl.
                        SPListItem folderItem = targetList.Items.Add(string.Empty, SPFileSystemObjectType.Folder, currenSubFolderUrl.Trim('/'));
                        folderItem.Update();

                        // Get the new folder object.
                        folder = folderItem.Folder;
                    }
                }
            }
            // Throws SPException naming the requested path when no folder object is at hand.
            if (folder == null)
            {
                throw new SPException(string.Format("The folder '{0}' could not be found.", folderUrl));
            }
            return folder;
        }
    }
}
