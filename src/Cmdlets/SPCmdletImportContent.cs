using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Ionic.Zip;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets {
	/// <summary>
	/// Imports a zip of icons, videos, documents and screenshots into the site assets list under a
	/// per-locale folder, and optionally loads RenmeToHelpItems.xml from the zip into a help
	/// provider list.
	/// </summary>
	[Cmdlet(VerbsData.Import, "RenmeToContent", SupportsShouldProcess = false)]
	[SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = false)]
	public class SPCmdletImportContent : SPCmdlet {
		public SPCmdletImportContent() {
			// Zero marks "no locale given"; InternalProcessRecord replaces it with the content
			// site's root web locale, so 0 never reaches the folder paths.
			Locale = 0;
		}

		#region Parameters
		/// <summary>
		/// The site collection to import the RenmeTo content to.
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName=true, HelpMessage="The site collection to import the RenmeTo content to. All content provided by the -InputFile parameter will be uploaded to this site.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind ContentSite { get; set; }

		/// <summary>
		/// Provider site to import the details to.
		/// </summary>
		[Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage= "The RenmeTo Help Provider site to import the ribbon details associated with the uploaded content. If not provided then only the content will be uploaded and the associated ribbon details will be ignored.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind HelpProviderSite { get; set; }

		/// <summary>
		/// The path to the input file containing the content to import.
		/// </summary>
		[Parameter(Mandatory = true, HelpMessage = "The path to the zip file containing the content to import.")]
		public string InputFile { get; set; }

		/// <summary>
		/// The locale ID to apply the import to.
		/// </summary>
		[Parameter(Mandatory = false, HelpMessage="The locale ID to associate the content with. All content will be placed in a subfolder corresponding to the ID specified. If not specified then the Locale of the provided site collection is used.")]
		public uint Locale { get; set; }

		/// <summary>
		/// Use this site as the default content site.
		/// </summary>
		[Parameter(HelpMessage= "If specified, the site collection will be used as the default content hub. This is applicable when content for a specific locale has not been provided.")]
		public SwitchParameter Default { get; set; }

		/// <summary>
		/// Overwrite any content already located in the site.
		/// </summary>
		[Parameter(HelpMessage = "If specified, overwrite content if present.")]
		public SwitchParameter OverwriteContent { get; set; }

		/// <summary>
		/// Overwrite the existing RenmeTo ribbon details.
		/// </summary>
		[Parameter(HelpMessage = "If specified, overwrite existing RenmeTo Help Items which match the imported content. This parameter is only applicable if the -HelpProviderSite parameter is provided.")]
		public SwitchParameter OverwriteRibbonDetails { get; set; }
		#endregion
		#region Protected Functions

		/// <summary>
		/// Validate the request before running any updates.
		/// </summary>
		protected override void InternalValidate() {
			// Validate any provided file exists
			if (String.IsNullOrEmpty(InputFile) || !File.Exists(InputFile)) {
				throw new PSArgumentException("The specified input file was not found: " + InputFile);
			}
			// Checked here so a bad archive fails before the content site is touched.
			if (!ZipFile.IsZipFile(InputFile)) {
				throw new PSArgumentException("The specified input file is not a valid zip file: " + InputFile);
			}

			// Check that we have a valid locale
			if (Locale != 0) {
				// Validate the locale to make sure it is installed
				bool foundLocale = GeneralUtilities.GetGlobalInstalledLanguages().Cast<SPLanguage>().Any(language => language.LCID == (int)Locale);
				// Only locales installed in the farm are accepted, since the locale ID becomes a
				// folder name and content key.
				if (!foundLocale) {
					throw new PSArgumentException("The specified Locale is not installed within the Farm and cannot be used.");
				}
			}

			// Check the properties of the help provider site collection
			if (HelpProviderSite != null) {
				// The provider site is opened only to check it and is disposed straight away;
				// InternalProcessRecord opens it again.
				using (SPSite helpProviderSite = HelpProviderSite.Read()) {
					if (helpProviderSite == null) {
						throw new PSArgumentException("The specified RenmeTo help provider site could not be found. Ribbon details will not be imported.");
					} else {
						// Validate if the help provider is valid
						SPList helpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(helpProviderSite);
						// A site without the provider list would make the later import do nothing,
						// so it is rejected up front.
						if (helpProviderList == null) {
							throw new PSArgumentException("The specified RenmeTo help provider site does not have the required provider list. Use the Set-RenmeToHelpProviderSite or the Set-RenmeToHelpProviderHubSite to set the site as a help provider site.");
						}
					}
				}
			}

			// Call base implementation
			base.InternalValidate();
		}

		/// <summary>
		/// Upload the content and import the help items into the RenmeTo Help Provider.
		/// </summary>
		protected override void InternalProcessRecord() {
			// Open the site collection
			using (SPSite contentSite = ContentSite.Read()) {
				// Check that the destination could be found
				if (contentSite == null) {
					throw new SPCmdletException("The specified site collection could not be found.");
				}

				// The locale must be resolved before the content site URL is stored and the upload
				// paths are built, because both use it.
				if (Locale == 0) {
					Locale = contentSite.RootWeb.RegionalSettings.LocaleId;
				}

				// Configure the site as the content site
				SettingsUtilities.SetRenmeToContentProviderSiteUrl(contentSite, (int) Locale, Default);

				// InputFile is mandatory and validated, so this branch is the normal path.
				if (!String.IsNullOrEmpty(InputFile)) {
					// Extract the folder to the temp folder so we can process it
					string temporaryFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
					try {
						using (ZipFile zipFile = ZipFile.Read(InputFile)) {
							WriteVerbose("Extracting files to temporary location: " + temporaryFolder);
							// Entries already present in the new folder are overwritten without
							// prompting, so extraction never stops on a name clash.
							zipFile.ExtractAll(temporaryFolder, ExtractExistingFileAction.OverwriteSilently);
						}

						// Fetch the underlying list
						SPList siteAssetsList = SettingsUtilities.GetSiteAssetsList(contentSite);

						// Upload content to the site
						WriteVerbose("Uploading Icons to: " + siteAssetsList.RootFolder.ServerRelativeUrl + "/" + Locale + "/Icons");
						// Each subfolder is optional; a missing one only produces a warning. With
						// Locale 1033, icons go to "<assets root>/1033/Icons".
						Upload(siteAssetsList, Path.Combine(temporaryFolder, "Icons"), Locale + "/Icons");
						WriteVerbose("Uploading Videos to: " + siteAssetsList.RootFolder.ServerRelativeUrl + "/" + Locale + "/Videos");
						Upload(siteAssetsList, Path.Combine(temporaryFolder, "Videos"), Locale + "/Videos");
						WriteVerbose("Uploading Documents to: " + siteAssetsList.RootFolder.ServerRelativeUrl + "/" + Locale + "/Documents");
						Upload(siteAssetsList, Path.Combine(temporaryFolder, "Documents"), Locale + "/Documents");
						WriteVerbose("Uploading Screenshots to: " + siteAssetsList.RootFolder.ServerRelativeUrl + "/" + Locale + "/Screenshots");
						Upload(siteAssetsList, Path.Combine(temporaryFolder, "Screenshots"), Locale + "/Screenshots");

						// Import the RenmeTo help items if we have a provider site
						if (HelpProviderSite != null) {
							using (SPSite providerSite = HelpProviderSite.Read()) {
								// The help items file is read from the zip root, not from a
								// subfolder.
								FileInfo xmlFile = new FileInfo(Path.Combine(temporaryFolder, "RenmeToHelpItems.xml"));
								if (xmlFile.Exists) {
									// Fetch provider list
									SPList helpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(providerSite);
									// A null list skips the import silently here, since validation
									// already reported this case.
									if (helpProviderList != null) {
										XmlDocument xmlDocument = new XmlDocument();
										// With no resolver, external entities and DTDs named in
										// the imported XML are not fetched.
										xmlDocument.XmlResolver = null;
										xmlDocument.Load(xmlFile.FullName);

										// Import the data
										int nImportedRecords, nImportedLocalizedRecords;
										// The content site is passed so imported help items can be
										// tied to the content just uploaded.
										ExportImportUtilities.Import(helpProviderList, xmlDocument, OverwriteRibbonDetails, contentSite, out nImportedRecords, out nImportedLocalizedRecords);
										WriteVerbose(String.Format("Import of RenmeTo Help Items completed successfully ({0} items added, {1} items changed).", nImportedRecords, nImportedLocalizedRecords));
									}
								} else {
									WriteWarning("The required RenmeToHelpItems.xml file was not found: " + xmlFile.FullName);
								}
							}
						}
					} finally {
						// Cleanup the temporary folder - if possible
						try {
							// Runs after success or failure; a delete error becomes a warning so
							// it never hides the original exception.
							Directory.Delete(temporaryFolder, true);
						} catch (Exception ex) {
							WriteWarning("Unable to delete extracted files at " + temporaryFolder + ": " + ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Upload content from the specified local source folder to the provided
		/// target folder path (relative to the list root).
		/// </summary>
		private void Upload(SPList list, string parentSourceFolder, string targetFolderPath) {
			// Recursive: files at this level are uploaded first, then each subdirectory maps to a
			// same-named folder under targetFolderPath.
			DirectoryInfo parentInfo = new DirectoryInfo(parentSourceFolder);
			if (!parentInfo.Exists) {
				WriteWarning("The expected folder was not found and could not be imported: " + parentSourceFolder);
				return;
			}

			// Create the target folder
			SPFolder targetFolder = ListUtilities.GetFolder(list, targetFolderPath);

			// Iterate through files in the folder
			foreach (FileInfo fi in parentInfo.GetFiles()) {
				Upload(targetFolder, fi);
			}

			// Iterate through folders in this folder
			foreach (DirectoryInfo di in parentInfo.GetDirectories()) {
				Upload(list, di.FullName, targetFolderPath + "/" + di.Name);
			}
		}

		/// <summary>
		/// Upload content from the specified local FileInfo to the provided
		/// target folder.
		/// </summary>
		private void Upload(SPFolder targetFolder, FileInfo fi) {
			// Existing files are looked up by server-relative URL so the overwrite and checkout
			// rules can be applied.
			string targetFilePath = targetFolder.ServerRelativeUrl + "/" + fi.Name;
			SPFile targetFile = targetFolder.ParentWeb.GetFile(targetFilePath);

			// Check if the file exists - and whether we want to overwrite it
			if (targetFile != null && targetFile.Exists && !OverwriteContent) {
				// Skip the upload
				return;
			}

			// Only reached when the file exists and OverwriteContent is set; existing files are
			// updated in place rather than re-added.
			if (targetFile != null && targetFile.Exists) {
				bool hadAutoCheckout = false;
				string lockOwner = null;

				// File already present and overwrite requested
				// Check for locked files first
				if (targetFile.CheckOutType != SPFile.SPCheckOutType.None) {
					// The login name is kept so the file can be compared with the current user and
					// named in the warning.
					lockOwner = targetFile.CheckedOutByUser == null ? null : targetFile.CheckedOutByUser.LoginName;
				}

				if (!String.IsNullOrEmpty(lockOwner)) {
					// Is it checked out by us?
					if (lockOwner != targetFolder.ParentWeb.CurrentUser.LoginName) {
						// Can we override the checkout?
						WriteWarning(SPResource.GetString("FileAlreadyCheckedOutError", new object[] { targetFile.Name, lockOwner, SPUtility.FormatDate(targetFolder.ParentWeb, targetFile.CheckedOutDate, SPDateFormat.DateOnly) }));
						// A file checked out by another user is skipped with a warning instead of
						// failing the whole import.
						return;
					}
				} else {
					// Check if this is a forced checkout list and perform the checkout
					if (targetFolder.DocumentLibrary.ForceCheckout) {
						// Libraries that force checkout reject edits to a checked-in file, so it
						// is checked out here and the flag records that it must be undone if the
						// save fails.
						targetFile.CheckOut();
						hadAutoCheckout = true;
					}
				}

				// Save the file as required
				try {
					// Checks in any checkout after the save, including one the current user
					// already held.
					targetFile.SaveBinary(File.ReadAllBytes(fi.FullName), false);

					// Perform the check-in if we do have a checkout
					if (targetFile.CheckOutType != SPFile.SPCheckOutType.None) {
						try {
							targetFile.CheckIn(String.Empty);
						}
						catch {
							// Couldn't check the file in, most likely because this library doesn't require checkin
							// Igore the exception in this case
						}
					}
				}
				catch (Exception) {
					// Problem with saving the file, so undo the checkout
					// if applicable
					if (hadAutoCheckout) {
						// Only a checkout this method made is undone; the user's own earlier
						// checkout is left as it was.
						targetFile.UndoCheckOut();
					}

					throw;
				}
			} else {
				// Upload the file - overwite if required
				SPFileCollectionAddParameters fileParameters = new SPFileCollectionAddParameters();
				// Overwrite is set as a guard in case the file appears between the existence check
				// and the add.
				fileParameters.Overwrite = true;

				// Try to stop all the special handling that might fail the upload
				fileParameters.CheckRequiredFields = false;
				// These settings keep required-field, validation-checkout and virus-scan handling
				// from failing a bulk upload.
				fileParameters.AutoCheckoutOnInvalidData = false;
				fileParameters.ThrowOnVirusFound = false;

				targetFile = targetFolder.Files.Add(fi.Name, File.ReadAllBytes(fi.FullName), fileParameters);

				// A new file can arrive checked out, for example in a forced-checkout library, so
				// it is checked in straight away.
				if (targetFile != null && targetFile.CheckOutType != SPFile.SPCheckOutType.None) {
					try {
						targetFile.CheckIn(String.Empty);
					}
					catch {
						// Couldn't check the file in, most likely because this library doesn't require checkin
						// Igore the exception in this case
					}
				}
			}
		}
		#endregion
	}
}
