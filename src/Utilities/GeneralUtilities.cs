/*
 * Builds SharePoint paths and version values, detects the farm's product level, reads localized
 * resources, and handles "RenmeTo::" property bag values on a site's root web together with an
 * HttpContext cache of those values. It also lists every site in the farm, adds visitors to a
 * site, quotes CSV values and sanitizes HTML. The property and cache methods all add the same
 * "RenmeTo::" prefix, so a key given with or without it reaches the same entry.
 * SetSitePropertyValue writes through to the cache, while GetSitePropertyValue reads the root web
 * directly. Most path helpers fall back to GetLayoutsVersion when no site or level is given.
 */
using Ganss.Xss;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace ZentaRel.RenmeTo.Utilities
{
	public class GeneralUtilities
	{
		/// <summary>
		/// Farm product level reported by GetSharePointSku, with fixed numeric values.
		/// </summary>
		public enum SharePointSku
		{
			Foundation = 0,
			Standard = 1,
			Enterprise = 2
		}

        public enum InlineHelpDefaultState
        {
            On = 0,
            Off = 1
        }

		/// <summary>
		/// Fixed version 15, used as the default level by the layouts, ISAPI and installed-language
		/// helpers.
		/// </summary>
		public static int GetLayoutsVersion()
		{
			return 15;
		}

		public static string GetLayoutsFolder()
		{
			return GeneralUtilities.GetLayoutsFolder(GeneralUtilities.GetLayoutsVersion());
		}

		public static string GetLayoutsFolder(SPWeb web)
		{
			return GeneralUtilities.GetLayoutsFolder(web.Site);
		}

		/// <summary>
		/// With a site, the path comes from SPUtility so layouts mappings are honored; without one,
		/// it falls back to the version-15 form.
		/// </summary>
		public static string GetLayoutsFolder(SPSite site)
		{
			if (site != null)
			{
				// we need to support _layout mappings now so use the SPUtility method instead
				// Need to ensure the path ends with a / for backwards compatility reasons.
				string path = SPUtility.GetLayoutsFolder(site).TrimStart('/');
				// The leading slash is trimmed and exactly one trailing slash is kept, so a value
				// like "/_layouts/15" becomes "_layouts/15/".
				return path.TrimEnd('/') + "/";
			}
			else
			{
				return GeneralUtilities.GetLayoutsFolder(GeneralUtilities.GetLayoutsVersion());
			}
		}

		public static string GetLayoutsFolder(int compatibilityLevel)
		{
			string result = "_layouts/";
			// Levels from 15 up get a numbered subfolder: 15 gives "_layouts/15/", while 14 gives
			// plain "_layouts/".
			if (compatibilityLevel >= 15)
			{
				result += compatibilityLevel + "/";
			}
			return result;
		}

		public static string GetISAPIFolder()
		{
			return GeneralUtilities.GetISAPIFolder(GeneralUtilities.GetLayoutsVersion());
		}

		public static string GetISAPIFolder(int compatibilityLevel)
		{
			// The same folder is returned for every compatibility level.
			return "_vti_bin/";
		}


		public static SharePointSku GetSharePointSku()
		{
			SharePointSku sku = SharePointSku.Foundation;

			// The farm's product list is read under elevated privileges. The tiers are checked
			// from highest to lowest, and the first match returns from the delegate.
			SPSecurity.RunWithElevatedPrivileges(delegate ()
			{
				SPFarm farm = SPFarm.Local;

				//Check for Enterprise
				if (farm.Products.Any(p => p == new Guid("D5595F62-449B-4061-B0B2-0CBAD410BB51")) ||
					farm.Products.Any(p => p == new Guid("88BED06D-8C6B-4E62-AB01-546D6005FE97")) ||
					farm.Products.Any(p => p == new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9")) ||
					farm.Products.Any(p => p == new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0")) ||
					farm.Products.Any(p => p == new Guid("5db351b8-c548-4c3c-bfd1-82308c9a519b")) ||
					farm.Products.Any(p => p == new Guid("716578D2-2029-4FF2-8053-637391A7E683")))
				{
					sku = SharePointSku.Enterprise;
					return;
				}

				//Check for Standard
				if (farm.Products.Any(p => p == new Guid("3FDFBCC8-B3E4-4482-91FA-122C6432805C")) ||
					farm.Products.Any(p => p == new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0")) ||
					farm.Products.Any(p => p == new Guid("08460AA2-A176-442C-BDCA-26928704D80B")) ||
					farm.Products.Any(p => p == new Guid("BC4C1C97-9013-4033-A0DD-9DC9E6D6C887")) ||
					farm.Products.Any(p => p == new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C")) ||
					farm.Products.Any(p => p == new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE")) ||
					farm.Products.Any(p => p == new Guid("435D4D60-F4CF-421D-ABC8-129E4B57F7A6")))
				{
					sku = SharePointSku.Standard;
					return;
				}

				//Check for foundation
				if (farm.Products.Any(p => p == new Guid("BEED1F75-C398-4447-AEF1-E66E1F0DF91E")) ||
					farm.Products.Any(p => p == new Guid("1328E89E-7EC8-4F7E-809E-7E945796E511")) ||
					farm.Products.Any(p => p == new Guid("9FF54EBC-8C12-47D7-854F-3865D4BE8118")))
				{
					sku = SharePointSku.Foundation;
				}
				return;
			});

			// A Foundation result, whether matched or left at the initial value when no product
			// matched, is reported as Standard, so callers only ever receive Standard or
			// Enterprise.
			if (sku == SharePointSku.Foundation)
			{
				sku = SharePointSku.Standard;
			}

			return sku;
		}


		public static SPLanguageCollection GetGlobalInstalledLanguages()
		{
			return SPLanguageSettings.GetGlobalInstalledLanguages(GeneralUtilities.GetLayoutsVersion());
		}

		public static string GetGenericSetupPath(string subDir)
		{
            // Passes the literal 15 directly rather than going through GetLayoutsVersion.
            return GeneralUtilities.GetGenericSetupPath(subDir, 15);
		}

		public static string GetGenericSetupPath(string subDir, int desiredVersion)
		{
			return Microsoft.SharePoint.Utilities.SPUtility.GetVersionedGenericSetupPath(subDir, desiredVersion);
		}

		public static int GetDefaultLocale()
		{
			// 1033 is the fallback when reading the current UI culture throws; the failure is
			// logged.
			int lcid = 1033;
			try
			{
				lcid = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
			}
			catch (Exception ex)
			{
				LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to get Locale ID. Default to 1033.", ex);
			}
			return lcid;
		}


		internal static string GetResourceString(string name)
		{
			uint localeId = (uint)GetDefaultLocale();
			// Looks the name up in the resource file named after this assembly, using the current
			// UI culture's locale.
			return SPUtility.GetLocalizedString($"$Resources:{name}", typeof(GeneralUtilities).Assembly.GetName().Name, localeId);
		}

		internal static string GetResourceString(string name, uint locale)
		{
			// A locale of 0 means "not given", so the current UI culture is used instead.
			if (locale == 0)
			{
				return GetResourceString(name);
			}
			else
			{
				return SPUtility.GetLocalizedString($"$Resources:{name}", typeof(GeneralUtilities).Assembly.GetName().Name, locale);
			}
		}


		public static IEnumerable<SPSite> GetAllSitesInFarm()
		{
			List<SPSite> sites = new List<SPSite>();
			SPWebServiceCollection collection = new SPWebServiceCollection(SPFarm.Local);
			foreach (SPWebService service in collection)
			{
				foreach (SPWebApplication webApp in service.WebApplications)
				{
					// nothing can live within admin content
					if (!webApp.IsAdministrationWebApplication)
					{
						// A web application whose sites cannot be read is logged and skipped, and
						// the rest are still collected. The returned SPSite objects are not
						// disposed here.
						try
						{
							sites.AddRange(webApp.Sites);
						}
						catch (Exception ex)
						{
							LoggingService.LogError(LoggingCategories.FeatureActivation, "An exception occurred while retrieving the sites for: " + webApp.GetResponseUri(SPUrlZone.Default), ex);
						}
					}
				}
			}
			return sites;
		}


		public static string Spacify(string label)
		{
			// A label that already contains a space is returned unchanged. The label must not be
			// null.
			if (!label.Contains(" "))
			{
				string newLabel = string.Empty;
				for (int i = 0; i < label.Length; i++)
				{
					if (char.IsUpper(label[i]))
					{
						// A space goes before an uppercase letter only when the next character is
						// not uppercase, so acronyms stay together: "HTMLPage" becomes "HTML
						// Page".
						if (i + 1 < label.Length && !char.IsUpper(label[i + 1]))
						{
							newLabel += " ";
						}
						newLabel += label[i];
					}
					else if (i + 1 < label.Length && char.IsLetter(label[i]) && char.IsDigit(label[i + 1]))
					{
						newLabel += label[i];
						newLabel += " ";
					}
					else
					{
						newLabel += label[i];
					}
				}
				label = newLabel.Trim();
			}
			return label;
		}


		public static string GetSitePropertyValue(Microsoft.SharePoint.SPSite site, string key, string defaultValue)
		{
			string returnValue = defaultValue;

			// The site is reopened by its ID inside the elevated delegate so the root web is read
			// with elevated rights. The key is prefixed inside the delegate.
			SPSecurity.RunWithElevatedPrivileges(delegate ()
			{
				using (SPSite eSite = new SPSite(site.ID))
				using (SPWeb web = eSite.RootWeb)
				{
					if (!key.StartsWith("RenmeTo::"))
					{
						key = "RenmeTo::" + key;
					}

					if (web.Properties.ContainsKey(key))
					{
						try
						{
							returnValue = web.Properties[key];
							// A missing key, an empty value or a read that throws all give
							// defaultValue.
							if (string.IsNullOrEmpty(returnValue))
							{
								returnValue = defaultValue;
							}
						}
						catch (Exception)
						{
							returnValue = defaultValue;
						}
					}
				}
			});

			return returnValue;
		}


		public static void SetSitePropertyValue(Microsoft.SharePoint.SPSite site, string key, string value, bool commit)
		{
			SPSecurity.RunWithElevatedPrivileges(delegate ()
			{
				using (SPSite eSite = new SPSite(site.ID))
				using (SPWeb web = eSite.RootWeb)
				{
					if (!key.StartsWith("RenmeTo::"))
					{
						key = "RenmeTo::" + key;
					}

					// An empty or null value removes an existing key and never adds a new one.
					if (web.Properties.ContainsKey(key))
					{
						if (string.IsNullOrEmpty(value))
						{
							web.Properties.Remove(key);
						}
						else
						{
							web.Properties[key] = value;
						}
					}
					else
					{
						if (!string.IsNullOrEmpty(value))
						{
							web.Properties.Add(key, value);
						}
					}

					// The cache is updated with the already prefixed key, so no second prefix is
					// added.
					GeneralUtilities.SetCachedProperty(key, value);

					// Without commit, the property change is not saved here.
					if (commit)
					{
						web.AllowUnsafeUpdates = true;
						web.Properties.Update();
					}
				}
			});
		}


		public static string GetCachedProperty(string key)
		{
			// Outside a web request there is no cache, so null is returned.
			if (HttpContext.Current == null)
			{
				return null;
			}

			if (!key.StartsWith("RenmeTo::"))
			{
				key = "RenmeTo::" + key;
			}

			return HttpContext.Current.Cache[key] as string;
		}

		public static void SetCachedProperty(string key, string value)
		{
			GeneralUtilities.SetCachedProperty(key, value, 15);
		}

		/// <summary>
		/// New entries expire at an absolute time durationInMinutes from now (15 by default) with
		/// no sliding renewal.
		/// </summary>
		public static void SetCachedProperty(string key, string value, int durationInMinutes)
		{
			if (HttpContext.Current == null)
			{
				return;
			}

			if (!key.StartsWith("RenmeTo::"))
			{
				key = "RenmeTo::" + key;
			}

			// Three cases: a value with no entry adds one, a value with an entry replaces it, and
			// null with an entry removes it. Null with no entry does nothing.
			if (value != null && HttpContext.Current.Cache[key] == null)
			{
				HttpContext.Current.Cache.Add(
					key,
					value,
					null,
					DateTime.Now.AddMinutes(durationInMinutes),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
			}
			else if (value != null && HttpContext.Current.Cache[key] != null)
			{
				HttpContext.Current.Cache[key] = value;
			}
			else if (value == null && HttpContext.Current.Cache[key] != null)
			{
				HttpContext.Current.Cache.Remove(key);
			}
		}

		public static void ClearCachedProperty(string key, bool exactMatch)
		{
			if (HttpContext.Current == null)
			{
				return;
			}

			if (!key.StartsWith("RenmeTo::"))
			{
				key = "RenmeTo::" + key;
			}

			// When exactMatch is false, the key is used as a prefix: "Ribbon" clears both
			// "RenmeTo::Ribbon" and "RenmeTo::RibbonTabs".
			if (exactMatch)
			{
				HttpContext.Current.Cache.Remove(key);
			}
			else
			{
				// Matching keys are collected first and removed afterwards, so the cache is not
				// changed while it is being enumerated.
				List<string> keys = new List<string>();
				foreach (var entry in HttpContext.Current.Cache)
				{
					var cacheEntry = (System.Collections.DictionaryEntry)entry;
					if (cacheEntry.Key.ToString().StartsWith(key))
					{
						keys.Add(cacheEntry.Key.ToString());
					}
				}

				foreach (string aKey in keys)
				{
					HttpContext.Current.Cache.Remove(aKey);
				}
			}
		}

		public static void AddAuthenticatedUsersToVisitorsGroup(Microsoft.SharePoint.SPSite site)
		{
			//Create the default groups if the don't already exist.
			if (site.RootWeb.AssociatedVisitorGroup == null)
			{
				site.RootWeb.CreateDefaultAssociatedGroups(site.Owner.LoginName, null, site.RootWeb.Name);
			}


			SPGroup visitorGroup = site.RootWeb.AssociatedVisitorGroup;
			if (visitorGroup != null)
			{
				// Each addition has its own try, so a failure adding the first account does not
				// stop the second; both failures are logged.
				try
				{
					visitorGroup.AddUser("NT Authority\\Authenticated Users", null, null, null);
				}
				catch (Exception ex)
				{
					LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to add NT Authority\\Authenticated Users to visitors group.", ex);
				}
				try
				{
					visitorGroup.Users.Add("c:0(.s|true", null, null, null);
				}
				catch (Exception ex)
				{
					LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to add \"Everyone\" to visitors group.", ex);
				}
			}

		}


		public static string Csvify(List<string> values)
		{
			StringBuilder sb = new StringBuilder();

			foreach (string item in values)
			{
				// Each value is wrapped in quotes with inner quotes doubled, then whitespace is
				// trimmed inside the quotes: ["a", "b\"c", null] becomes "a","b""c","". An empty
				// list gives "".
				sb.AppendFormat("\"{0}\",", (item ?? "").Replace("\"", "\"\"").Trim());
			}

			// Only the trailing separator is removed.
			return sb.ToString().TrimEnd(',');
		}

		public static string Sanitize(string html)
		{
			// When sanitizing is turned off in settings, the input is returned as is.
			if (SettingsUtilities.GetIsSanitizeDisabled())
			{
				return html;
			}

			// Null, empty and whitespace-only input is returned unchanged.
			if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(html.Trim()))
			{
				return html;
			}

			if (Uri.IsWellFormedUriString(html, UriKind.RelativeOrAbsolute))
			{
				// An address whose scheme could run script (javascript:, vbscript:, data:...) is dropped.
				Uri uri;
				// Input that parses as a single address is kept if it is relative or uses the
				// file, http, https or mailto scheme; any other absolute scheme yields an empty
				// string.
				return !Uri.TryCreate(html, UriKind.Absolute, out uri) || uri.IsFile || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto ? html : string.Empty;
			}

			if (SettingsUtilities.GetIsSanitizeDisabled())
			{
				return html;
			}

			if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(html.Trim()))
			{
				return html;
			}

			if (Uri.IsWellFormedUriString(html, UriKind.RelativeOrAbsolute))
			{
				return html;
			}

			// The default sanitizer is widened to allow embedded and framed content and their
			// attributes, plus the mailto, data and blob schemes.
			HtmlSanitizer sanitizer = new HtmlSanitizer();
			sanitizer.AllowedTags.Add("embed");
			sanitizer.AllowedTags.Add("iframe");
			sanitizer.AllowedTags.Add("object");
			sanitizer.AllowedTags.Add("param");

			sanitizer.AllowedAttributes.Add("class");
			sanitizer.AllowedAttributes.Add("classid");
			sanitizer.AllowedAttributes.Add("codebase");
			sanitizer.AllowedAttributes.Add("codetype");
			sanitizer.AllowedAttributes.Add("data");
			sanitizer.AllowedAttributes.Add("valuetype");
			sanitizer.AllowedAttributes.Add("scrolling");
			sanitizer.AllowedAttributes.Add("sandbox");

			sanitizer.AllowedSchemes.Add("mailto");
			sanitizer.AllowedSchemes.Add("data");
			sanitizer.AllowedSchemes.Add("blob");
			// Active content (object, embed, iframe) may not load inline data; its data attribute is an address too.
			sanitizer.UriAttributes.Add("data");
			// Because data is also a URI attribute, its value passes through this filter. A data:
			// address is cleared on OBJECT, EMBED and IFRAME tags but still allowed on other tags.
			sanitizer.FilterUrl += (sender, e) =>
			{
				if (e.SanitizedUrl != null && e.SanitizedUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && new[] { "OBJECT", "EMBED", "IFRAME" }.Contains(e.Tag.TagName))
				{
					e.SanitizedUrl = null;
				}
			};

			return sanitizer.Sanitize(html);
		}
	}
}
