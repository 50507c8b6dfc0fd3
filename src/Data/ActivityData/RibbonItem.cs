/*
 * Holds one ribbon entry for JavaScriptSerializer output; the ScriptIgnore members are skipped
 * when it is serialized, which keeps out the composite key, the change-tracking fields and the
 * linked RibbonProvider.
 */
using System;
using System.Web.Script.Serialization;

namespace ZentaRel.RenmeTo.Data.ActivityData
{
	public class RibbonItem
	{
		[ScriptIgnore]
		public string Key
		{
			// Joins provider id, item Guid and locale with underscores. For example, provider 3
			// with locale 1033 gives "3_<guid>_1033".
			get { return RibbonProviderId + "_" + RibbonItemId + "_" + RibbonItemLocale; }
		}

		[ScriptIgnore]
		public bool Modified { get; set; }

		[ScriptIgnore]
		public DateTime LastModified { get; set; }

		public int RibbonProviderId { get; set; }
		public Guid RibbonItemId { get; set; }
		public int RibbonItemLocale { get; set; }
		public string RibbonItemTitle { get; set; }
		public string RibbonItemGroup { get; set; }
		public string RibbonItemLink { get; set; }
		public string RibbonItemDescription { get; set; }
		public string RibbonItemViewer { get; set; }
		public int SPItemId { get; set; }

		[ScriptIgnore]
		public RibbonProvider RibbonProvider { get; set; }
	}
}
