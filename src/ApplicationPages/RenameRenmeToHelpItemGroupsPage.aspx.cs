/*
 * Lets a site administrator rename the groups of help items, and set each group's display
 * sequence, one locale at a time. The items are stored as XML in the RenmeToXml field of a list.
 * On the first load, InitializeReplacements reads that XML into a per-locale dictionary of
 * GroupReplacement entries, which is kept in view state. CreateChildControls builds enough hidden
 * table rows for the largest locale. On postback, OnPreLoad copies the edited row values back into
 * the dictionary entries for _previousLcid, and OnPreRender then fills and shows rows for the
 * locale now selected. RenameOkButtonClick writes the new Group and GroupSequence attributes into
 * each item's XML and saves the items it touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Utilities;
using System.Security;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace ZentaRel.RenmeTo.ApplicationPages
{
	public class RenameRenmeToHelpItemGroupsPageBase : LayoutsPageBase
	{
		protected DropDownList localeDropDownList;
		protected Table groupsTable;
		protected Literal pageError;
		protected Literal noGroupsMsgLiteral;
		protected Literal invalidLicenseLiteral;
		protected PlaceHolder propertySheetPlaceHolder;

		/// <summary>
		/// Locale whose rows the posted values belong to; it is set only in CreateChildControls and
		/// read by OnPreLoad, and 0 is the default locale.
		/// </summary>
		private int _previousLcid = 0;

		protected override bool RequireSiteAdministrator
		{
			get { return true; }
		}

		protected override SPBasePermissions RightsRequired
		{
			get { return SPBasePermissions.ManageLists; }
		}

		/// <summary>
		/// Relative path, resolved by the RelativeToLayoutsPage flag when the rename finishes
		/// outside a dialog.
		/// </summary>
		protected string RedirectUrl
		{
			get { return "ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx"; }
		}

		private void PopulateLocales()
		{
			// Returns early once the list is filled, so calling this on every load adds the
			// entries only once.
			if (localeDropDownList.Items.Count > 0)
				return;

			// The value "0" matches the dictionary key used for items whose Locale attribute is
			// missing or not a number.
			localeDropDownList.Items.Add(new ListItem(GeneralUtilities.GetResourceString("Locale_DefaultLabel"), "0"));
			foreach (SPLanguage l in GeneralUtilities.GetGlobalInstalledLanguages())
				localeDropDownList.Items.Add(new ListItem(l.DisplayName + " (" + l.LCID + ")", l.LCID.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			LicenseManagement.GetCachedLicense();
			PopulateLocales();

			//not postback - start anew
			if (!IsPostBack)
			{
				// The dictionary is built only on the first request; postbacks reuse the copy held
				// in view state.
				InitializeReplacements();

				// A requested locale is used only if it parses and is already in the list; for
				// example "?locale=abc" or an uninstalled LCID falls back to "0".
				var localeInPageRequest = 0;
				if (!String.IsNullOrEmpty(Request["locale"])
				    && Int32.TryParse(Request["locale"], out localeInPageRequest)
				    && localeDropDownList.Items.FindByValue(localeInPageRequest.ToString()) != null)
				{
					localeDropDownList.SelectedValue = localeInPageRequest.ToString();
				}
				else
					localeDropDownList.SelectedValue = "0";
			}

		}

		/// <summary>
		/// Must be serializable because lists of these are stored in ViewState.
		/// </summary>
		[Serializable()]
		public class GroupReplacement
		{
			/// <summary>
			/// Holds the group name as found, or "&lt;empty&gt;" when the attribute is blank; New
			/// starts as the raw value and Sequence 0 means no sequence.
			/// </summary>
			public string Original { get; set; }
			public string New { get; set; }
			public int Sequence { get; set; }
		}

		/// <summary>
		/// Keyed by LCID. The getter creates and stores an empty dictionary on first use, so
		/// callers never see null.
		/// </summary>
		public Dictionary<int, List<GroupReplacement>> Replacements
		{
			get
			{
				if (ViewState["Replacements"] == null)
					ViewState["Replacements"] = new Dictionary<int, List<GroupReplacement>>();

				return (Dictionary<int, List<GroupReplacement>>) ViewState["Replacements"];
			}
			set
			{
				ViewState["Replacements"] = value;
			}
		}

		private void InitializeReplacements()
		{
			var renmeToList = Utilities.SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);

			var replacements = Replacements;

			var fieldGuid = renmeToList.Fields.GetFieldByInternalName("RenmeToXml").Id;
			foreach (SPListItem item in renmeToList.Items)
			{
				if (item[fieldGuid] == null)
					continue;

				var renmeToItemXml = item[fieldGuid].ToString();
				if (String.IsNullOrEmpty(renmeToItemXml))
					continue;

				var xDoc = new System.Xml.XmlDocument();
				// With no resolver, external resources referenced by the stored XML are not
				// fetched while loading.
				xDoc.XmlResolver = null;
				xDoc.LoadXml(renmeToItemXml);

				// Matches Item elements at any depth in the document.
				var groups = xDoc.SelectNodes("//Item");
				foreach (System.Xml.XmlElement el in groups)
				{
					var originalGroup = el.GetAttribute("Group");
					var rawGroup = originalGroup;
					// A blank group is listed under "<empty>", while New keeps the empty string so
					// its text box starts blank.
					if (String.IsNullOrEmpty(originalGroup))
						originalGroup = "<empty>";
					
					var groupSequence = 0;
					// A missing or non-numeric GroupSequence leaves 0.
					Int32.TryParse(el.GetAttribute("GroupSequence"), out groupSequence);

					var localeAttribute = el.GetAttribute("Locale");
					var locale = 0;
					if (!String.IsNullOrEmpty(localeAttribute))
						Int32.TryParse(localeAttribute, out locale);

					if (!replacements.ContainsKey(locale))
						replacements.Add(locale, new List<GroupReplacement>());

					// The first occurrence of a group wins, so later items in the same locale do
					// not change its sequence.
					if (!replacements[locale].Any(gr => gr.Original == originalGroup))
						replacements[locale].Add(new GroupReplacement() {Original = originalGroup, New = rawGroup, Sequence = groupSequence});
				}
			}

			Replacements = replacements;
		}

		protected override void CreateChildControls()
		{
			var replacements = Replacements;

			if (!String.IsNullOrEmpty(localeDropDownList.SelectedValue))
				_previousLcid = Int32.Parse(localeDropDownList.SelectedValue);

			// Sized to the largest locale so one fixed row set fits any selection; for example, 5
			// groups in locale 0 and 3 in 1033 give 5 rows, and rows 3 and 4 stay hidden for 1033.
			var maxCount = 0;
			foreach (var l in replacements.Keys)
				if (replacements[l].Count > maxCount)
					maxCount = replacements[l].Count;

			var headerRow = new TableHeaderRow()
			{
				ID = "groupsTableHeaderRow"
			};
			groupsTable.Rows.Add(headerRow);

			headerRow.Cells.Add(new TableHeaderCell()
			{
				ID="groupsTableHeaderCell1",
				HorizontalAlign = HorizontalAlign.Left,
				Text = GeneralUtilities.GetResourceString("RenameRenmeToHelpItemGroups_OriginalHeadingLabel")
			});

			headerRow.Cells.Add(new TableHeaderCell()
			{
				ID = "groupsTableHeaderCell2",
				HorizontalAlign = HorizontalAlign.Left,
				Text = GeneralUtilities.GetResourceString("RenameRenmeToHelpItemGroups_NewHeadingLabel")
			});

			headerRow.Cells.Add(new TableHeaderCell()
			{
				ID = "groupsTableHeaderCell3",
				HorizontalAlign = HorizontalAlign.Left,
				Text = GeneralUtilities.GetResourceString("RenameRenmeToHelpItemGroups_GroupSequenceLabel")
			});

			// OnPreLoad and OnPreRender find these controls by the same ID plus index, so the
			// names must stay in step.
			for (var i = 0; i < maxCount; i++)
			{
				var row = new TableRow()
				{
					ID = "groupsTableRow" + i
				};
				groupsTable.Rows.Add(row);

				var originalLabelCell = new TableCell();
				row.Cells.Add(originalLabelCell);
				originalLabelCell.Controls.Add(new Label()
				{
					ID = "Original" + i
				});

				var newGroupNameField = new TableCell();
				row.Cells.Add(newGroupNameField);
				newGroupNameField.Controls.Add(new TextBox()
				{
					ID = "New" + i
				});

				var groupSequenceCell = new TableCell();
				row.Cells.Add(groupSequenceCell);

				var groupSequenceTextbox = new TextBox
				{
					ID = "Sequence" + i,
					MaxLength = 4,
					Columns = 4
				};

				groupSequenceCell.Controls.Add(groupSequenceTextbox);
				// An empty box passes this validator, and a blank sequence is later stored as 0.
				groupSequenceCell.Controls.Add(new RangeValidator()
				{
					ID = "RangeValidatorSequence" + i,
					Type = ValidationDataType.Integer,
					MinimumValue = "1",
					MaximumValue = "9999",
					ControlToValidate = "Sequence" + i,
					ErrorMessage = "Value must be between 1 and 9999"
				});

				// Shown only when OnPreRender puts a group into this row.
				row.Visible = false;
			}

			base.CreateChildControls();
		}

		protected override void OnPreLoad(EventArgs e)
		{
			base.OnPreLoad(e);

			if (!IsPostBack)
				return;

			var replacements = Replacements;
			if (!replacements.ContainsKey(_previousLcid))
				return;

			// Must match the order used in OnPreRender so that row i maps to the same group. Unset
			// sequences sort as 9999, then by name; for example A:2, B:0, C:1 orders as C, A, B.
			var orderedReplacements = replacements[_previousLcid].OrderBy(gp => (gp.Sequence == 0) ? 9999 : gp.Sequence).ThenBy(gp => gp.Original).ToList();

			for (var i = 0; i < orderedReplacements.Count(); i++)
			{
				TableRow row = null;
				foreach (TableRow tableRow in groupsTable.Rows)
				{
					if (tableRow.ID != "groupsTableRow" + i)
						continue;
					row = tableRow;
					break;
				}

				if (row == null)
					continue;

				var originalLabel = row.FindControl("Original" + i) as Label;
				var newTextBox = row.FindControl("New" + i) as TextBox;
				var sequenceTextbox = row.FindControl("Sequence" + i) as TextBox;

				if (originalLabel == null || newTextBox == null || sequenceTextbox == null)
					continue;

				// The label holds HTML-encoded text, so the lookup encodes each Original before
				// comparing.
				var gr = replacements[_previousLcid].First(gp => SPHttpUtility.HtmlEncode(gp.Original) == originalLabel.Text);
				gr.New = newTextBox.Text.Trim();

				var sequence = 0;
				// Reset first, so blank or non-numeric input clears the sequence.
				gr.Sequence = 0;
				if (!String.IsNullOrEmpty(sequenceTextbox.Text)
				    && Int32.TryParse(sequenceTextbox.Text, out sequence))
				{
					gr.Sequence = sequence;
				}
			}

			// Writes the updated dictionary back into view state.
			Replacements = replacements;
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			var locale = 0;
			// An unparsable value leaves locale 0.
			Int32.TryParse(localeDropDownList.SelectedValue, out locale);

			var replacements = Replacements;

			noGroupsMsgLiteral.Visible = false;

			// Every row stays hidden and only the message is shown.
			if (!replacements.ContainsKey(locale))
			{
				noGroupsMsgLiteral.Text = "No groups were found for the selected locale.";
				noGroupsMsgLiteral.Visible = true;
				return;
			}

			var orderedReplacements = replacements[locale].OrderBy(gp => (gp.Sequence == 0) ? 9999 : gp.Sequence).ThenBy(gp => gp.Original).ToList();

			for (var i = 0; i < orderedReplacements.Count(); i++)
			{
				TableRow row = null;
				foreach (TableRow tableRow in groupsTable.Rows)
				{
					if (tableRow.ID != "groupsTableRow" + i)
						continue;
					row = tableRow;
					break;
				}
				if (row != null)
				{
					var originalLabel = row.FindControl("Original" + i) as Label;
					var newTextBox = row.FindControl("New" + i) as TextBox;
					var sequenceTextBox = row.FindControl("Sequence" + i) as TextBox;

					if (originalLabel == null || newTextBox == null || sequenceTextBox == null)
						continue;

					// Encoded because a Label renders its text as HTML.
					originalLabel.Text = SPHttpUtility.HtmlEncode(orderedReplacements[i].Original);
					newTextBox.Text = orderedReplacements[i].New;
					if (orderedReplacements[i].Sequence > 0)
						sequenceTextBox.Text = orderedReplacements[i].Sequence.ToString();
					else
						sequenceTextBox.Text = "";

					row.Visible = true;
				}
			}
		}

		protected void localeDropDownList_SelectedIndexChanged(object sender, EventArgs e)
		{
			var locale = Int32.Parse(localeDropDownList.SelectedValue);

			var replacements = Replacements;
		}

		protected void RenameOkButtonClick(object sender, EventArgs args)
		{
			// Rejects the request when the form digest fails or when the request is not a
			// postback.
			if (!SPUtility.ValidateFormDigest() || !Page.IsPostBack)
				throw new SecurityException("The security validation for the page has failed.");

			// Includes the sequence range validators, so nothing is written if any sequence is
			// outside 1 to 9999.
			if (Page.IsValid)
			{
				// The long operation keeps the request alive while every list item is read and
				// updated.
				using (var longOperation = new SPLongOperation(Page))
				{
					longOperation.Begin();
					var renmeToList = ZentaRel.RenmeTo.Utilities.SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);
					var currentReplacements = Replacements;

					var fieldGuid = renmeToList.Fields.GetFieldByInternalName("RenmeToXml").Id;
					foreach (SPListItem item in renmeToList.Items)
					{
						if (item[fieldGuid] == null)
							continue;

						var renmeToItemXml = item[fieldGuid].ToString();
						if (String.IsNullOrEmpty(renmeToItemXml))
							continue;

						var isDirty = false;

						var xDoc = new System.Xml.XmlDocument();
						xDoc.XmlResolver = null;
						xDoc.LoadXml(renmeToItemXml);

						var groups = xDoc.SelectNodes("//Item");
						foreach (System.Xml.XmlElement el in groups)
						{
							var group = el.GetAttribute("Group"); //Original group
							
							var localeAttribute = el.GetAttribute("Locale");
							var locale = 0;
							if (!String.IsNullOrEmpty(localeAttribute))
								Int32.TryParse(localeAttribute, out locale);

							if (!currentReplacements.ContainsKey(locale))
								continue;

							var localeReplacements = currentReplacements[locale];

							GroupReplacement replaceWith = null;
							// A blank attribute matches the "<empty>" entry; only the first match
							// is used.
							foreach (var gr in localeReplacements.Where(gr => gr.Original == group || (gr.Original == "<empty>" && String.IsNullOrEmpty(group))))
							{
								replaceWith = gr;
								break;
							}
							if (replaceWith == null)
								continue;

							el.SetAttribute("Group", replaceWith.New);
							// An unset sequence is written as "0", which InitializeReplacements
							// reads back as no sequence.
							el.SetAttribute("GroupSequence", replaceWith.Sequence.ToString());
							isDirty = true;
						}

						// Items with no matching group are not updated.
						if (isDirty)
						{
							item[fieldGuid] = xDoc.OuterXml;
							item.Update();
						}
					}


					// In a dialog the popup is committed and closed; otherwise the browser is
					// redirected, honouring any Source parameter.
					if (IsDialogMode)
						longOperation.EndScript("window.frameElement.commitPopup();");
					else
						longOperation.End(RedirectUrl, SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.UseSource, Context, null);
				}
			}
		}
	}
}
