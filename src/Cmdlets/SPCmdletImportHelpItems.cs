using System;
using System.Management.Automation;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets {
	/// <summary>
	/// Loads help item definitions from an XML file into an existing help provider site's list,
	/// without uploading any content files.
	/// </summary>
	[Cmdlet(VerbsData.Import, "RenmeToHelpItems", SupportsShouldProcess = false)]
	[SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = false)]
	public class SPCmdletImportHelpItems : SPCmdlet {
		#region Parameters
		/// <summary>
		/// The site collection to import to
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage = "The RenmeTo Help Provider site to import the help items to.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind HelpProviderSite { get; set; }

		/// <summary>
		/// XML input file
		/// </summary>
		[Parameter(Mandatory = true, HelpMessage = "The path to the XML file containing the help items to import.")]
		public XmlDocumentPipeBind InputFile { get; set; }

		/// <summary>
		/// Overwrite existing help items which match the imported content
		/// </summary>
		[Parameter(HelpMessage = "If specified, overwrite existing RenmeTo Help Items which match the imported content.")]
		public SwitchParameter OverwriteRibbonDetails { get; set; }
		#endregion

		/// <summary>
		/// Validate the request before running any updates.
		/// </summary>
		protected override void InternalValidate() {
			// Validate any provided file exists
			if (InputFile == null || InputFile.Read() == null) {
				// Reading the input here fails early; it is read again in InternalProcessRecord.
				throw new PSArgumentException("The specified input file was not found or is invalid.");
			}

			// Check the properties of the site
			if (HelpProviderSite != null) {
				// HelpProviderSite is mandatory, so in practice this check always runs.
				using (SPSite helpProviderSite = HelpProviderSite.Read()) {
					if (helpProviderSite == null) {
						throw new PSArgumentException("The specified RenmeTo help provider site could not be found. Ribbon details will not be imported.");
					} else {
						// Validate if the help provider is valid
						SPList helpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(helpProviderSite);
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
		/// Recreate the stored data in the RenmeTo Help Provider.
		/// </summary>
		protected override void InternalProcessRecord() {
			// Open the site collection
			using (SPSite helpProviderSite = HelpProviderSite.Read()) {
				// Check that the destination could be found
				if (helpProviderSite == null) {
					throw new SPCmdletException("The specified site collection could not be found.");
				}

				// Validate if the provided input file is valid - we're doing this AFTER we've found the
				// destination help provider site to get any potential SPXmlDocument errors on import
				XmlDocument inputFile = InputFile.Read();
				// Read again after the site is opened so that XML errors are raised in the same
				// context as the import.
				if (inputFile == null) {
					throw new PSArgumentException("The specified input file was not found or is invalid.");
				}

				// Fetch provider list
				SPList helpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(helpProviderSite);
				// A site without the provider list is skipped silently here; validation already
				// rejected that case.
				if (helpProviderList != null) {
					// Import the data
					int nImportedRecords, nImportedLocalizedRecords;
					// The provider site also serves as the content site argument to the import.
					ExportImportUtilities.Import(helpProviderList, inputFile, OverwriteRibbonDetails, helpProviderSite, out nImportedRecords, out nImportedLocalizedRecords);
					WriteVerbose(String.Format("Import of RenmeTo Help Items completed successfully ({0} items added, {1} items changed).", nImportedRecords, nImportedLocalizedRecords));
				}
			}
		}
	}
}
