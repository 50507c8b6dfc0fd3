/*
 * Stores an encrypted license key as a farm property, turns it into a License object, checks it
 * and reports activation. Reads go through GetEncryptedLicenseKey and GetLicense(string).
 * GetCachedLicense keeps the parsed License in the ASP.NET cache under the same key name the farm
 * property uses, and SaveLicenseKey removes that entry so the next read sees the new key. When the
 * stored key is missing or cannot be parsed, GetLicense writes the key built by SetDefaultTrialKey
 * back to the farm. IsLicenseValid runs the individual checks in a fixed order and stops at the
 * first failure, and SubmitLicenseInfo posts a JSON summary of the license and farm over HTTP.
 */
using System;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Data;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using System.Net;

namespace ZentaRel.RenmeTo.Utilities
{
    internal class LicenseManagement
    {
        /// <summary>
        /// Payload that SubmitLicenseInfo sends. Each instance gets a fresh id and the local time
        /// of its creation, while FarmId stays Guid.Empty until the caller sets it.
        /// </summary>
        [DataContract, Serializable]
        public class OnPremLicenseActivation
        {
            /// <summary>
            /// Holds the license XML as UTF-8 bytes encoded in Base64, not the encrypted value kept
            /// in the farm property.
            /// </summary>
            [DataMember]
            public string LicenseKey { get; set; }
            [DataMember]
            public Guid FarmId { get; set; }
            [DataMember]
            public DateTime ActivationDate { get; set; }
            [DataMember]
            public string UserLogin { get; set; }
            /// <summary>
            /// Filled with the farm build version, while the next property holds the assembly file
            /// version.
            /// </summary>
            [DataMember]
            public string SharePointVersion { get; set; }
            [DataMember]
            public string RenmeToVersion { get; set; }
            [DataMember]
            public Guid OnPremLicenseActivationId { get; set; }
            /// <summary>
            /// Entries of the form Name="...", Role="...", Status="..."; separated by semicolons,
            /// one for each server whose role is not Invalid, as built in SubmitLicenseInfo.
            /// </summary>
            [DataMember]
            public string Servers { get; set; }

            public OnPremLicenseActivation()
            {
                OnPremLicenseActivationId = Guid.NewGuid();
                FarmId = Guid.Empty;
                ActivationDate = DateTime.Now;
            }

        }

        /// <summary>
        /// Replaces the stored key. The old farm property is removed first because adding a key
        /// that already exists to the property table throws, so a null or empty licenseKey just
        /// clears it. The write runs elevated so callers without farm rights can save, and Update
        /// persists the change.
        /// </summary>
        internal static void SaveLicenseKey(string licenseKey)
        {
            if ((SPContext.Current != null) && (SPContext.Current.Web != null))
            {
                SPContext.Current.Web.AllowUnsafeUpdates = true;
            }

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                SPFarm localFarm = SPFarm.Local;
                if (localFarm.Properties.ContainsKey("RenmeTo::LicenseKey"))
                {
                    localFarm.Properties.Remove("RenmeTo::LicenseKey");
                }

                if (string.IsNullOrEmpty(licenseKey) == false)
                {
                    localFarm.Properties.Add("RenmeTo::LicenseKey", licenseKey);
                }

                localFarm.Update();
            });

            // The cache entry holds the parsed License from GetCachedLicense. Dropping it makes
            // the next cached read parse the newly saved key instead of serving the old License
            // for up to 15 minutes.
            if (System.Web.HttpContext.Current != null)
            {
                System.Web.Caching.Cache objCacheItems = System.Web.HttpContext.Current.Cache;
                if (objCacheItems["RenmeTo::LicenseKey"] != null)
                {
                    objCacheItems.Remove("RenmeTo::LicenseKey");
                }
            }
        }
        /// <summary>
        /// Returns the raw stored value, or an empty string when the property is missing or null;
        /// the value is read elevated and handed out through the captured local.
        /// </summary>
        internal static string GetEncryptedLicenseKey()
        {
            string licenseKey = string.Empty;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                SPFarm localFarm = SPFarm.Local;
                if (localFarm.Properties.ContainsKey("RenmeTo::LicenseKey") && (localFarm.Properties["RenmeTo::LicenseKey"] != null))
                {
                    licenseKey = localFarm.Properties["RenmeTo::LicenseKey"].ToString();
                }
            });

            return licenseKey;
        }
        internal static License GetLicense()
        {
            string encryptedLicenseKey = LicenseManagement.GetEncryptedLicenseKey();
            return GetLicense(encryptedLicenseKey);
        }
        /// <summary>
        /// Outside an HTTP request there is no cache, so every call parses afresh. A null result is
        /// never cached, so a failed parse is retried on the next call; a successful one is kept
        /// for 15 minutes from insertion, with no sliding renewal.
        /// </summary>
        internal static License GetCachedLicense()
        {

            if (System.Web.HttpContext.Current == null) return GetLicense();
            System.Web.Caching.Cache objCacheItems = System.Web.HttpContext.Current.Cache;
            if (objCacheItems["RenmeTo::LicenseKey"] == null)
            {
                License license = GetLicense();
                {
                    if (license != null)
                    {
                        objCacheItems.Add("RenmeTo::LicenseKey", license, null, DateTime.Now.AddMinutes(15), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                    }
                }
                return license;
            }
            else
            {
                return (License)objCacheItems["RenmeTo::LicenseKey"];
            }
        }
        /// <summary>
        /// An empty key and an unreadable key both lead to SetDefaultTrialKey overwriting the farm
        /// property and a new default License being returned. The result is null only when parsing
        /// fails and the fallback also throws; IsLicenseValid treats null as invalid.
        /// </summary>
        internal static License GetLicense(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                LoggingService.LogError(LoggingCategories.Licensing, "A license key was expected but none was provided. This can happen if the installer is bypassed and the WSP is installed directly or the installer errors out without completing the licensing step.");
                try
                {
                    // SetDefaultTrialKey ends in SaveLicenseKey, which elevates again. A failure
                    // here is only logged, and the default License is still returned.
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        SetDefaultTrialKey();
                    });
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(LoggingCategories.Licensing, "Unable to load default trial license!", ex);
                }
                return new License();
            }
            else
            {

                License license = null;
                try
                {
                    license = new License(licenseKey, true);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(LoggingCategories.Licensing, "Unable to load license key!", ex);
                    try
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            SetDefaultTrialKey();
                        });
                        // Reached only if writing the fallback key succeeded; otherwise license
                        // stays null.
                        license = new License();
                    }
                    catch (Exception ex2)
                    {
                        LoggingService.LogError(LoggingCategories.Licensing, "Unable to load default trial license!", ex2);
                    }

                }

                return license;
            }
        }
        public static string GetLicenseInfo(License license, bool showAdditionalInfo)
        {
            string text = "1.0.0.0";
            Assembly myAssembly = null;
            try
            {
                myAssembly = Assembly.GetExecutingAssembly();
            }
            catch
            {
            }
            if (myAssembly != null)
            {
                object[] customAttributes = myAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);
                if (customAttributes.Length > 0) text = ((AssemblyFileVersionAttribute)customAttributes[0]).Version;
            }

            string tempVersion = "";
            tempVersion = "SharePoint 2016";

            // A license type outside these six leaves text without a {0} placeholder, so the
            // Format call below returns just the version.
            if (license.LicenseType == LicenseType.ExpressTrial) text = "RenmeTo Express Trial {0} - " + text;
            else if (license.LicenseType == LicenseType.StandardTrial) text = "RenmeTo Standard Trial {0} - " + text;
            else if (license.LicenseType == LicenseType.EnterpriseTrial) text = "RenmeTo Enterprise Trial {0} - " + text;
            else if (license.LicenseType == LicenseType.Express) text = "RenmeTo Express {0} - " + text;
            else if (license.LicenseType == LicenseType.Standard) text = "RenmeTo Standard {0} - " + text;
            else if (license.LicenseType == LicenseType.Enterprise) text = "RenmeTo Enterprise {0} - " + text;

            text = string.Format(text, "for " + tempVersion);

            if (showAdditionalInfo)
            {
                string additionalInfo = string.Format("<li>Licensed Versions: {0} - {1}</li>", license.VersionStart, license.VersionEnd);
                // The expiration item appears only for licenses that have an expiry; an
                // Unrestricted non-trial license adds no server item either.
                if (license.Expiration != null)
                {
                    additionalInfo += string.Format("<li>Expiration: {0}</li>", license.Expiration.Value);
                }

                if (license.IsTrial == false)
                {
                    if (license.ServerRestrictionType == ServerRestrictionType.Restricted)
                        additionalInfo += string.Format("<li>Licensed Server Count: {0}</li>", license.RestrictedCount);
                    else if (license.ServerRestrictionType == ServerRestrictionType.ServerNames)
                        additionalInfo += string.Format("<li>Licensed Servers: {0}</li>", string.Join(", ", license.ServerNames.ToArray()));
                }

                text += "<ul>" + additionalInfo + "</ul>";
            }
            return text;
        }

        /// <summary>
        /// Returns the lowercased names of online farm servers with a valid role, reading a
        /// comma-joined cached property first. A computed list is written back; an empty list is
        /// stored as an empty string, which the IsNullOrEmpty check treats as absent, so the farm
        /// is queried again on the next call.
        /// </summary>
        static List<string> GetServerNames()
        {
            string propValue = GeneralUtilities.GetCachedProperty("RenmeTo::ServerNames");
            if (string.IsNullOrEmpty(propValue) == false) return propValue.Split(',').ToList();

            List<string> serverNames = new List<string>();
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                SPFarm farm = SPFarm.Local;
                IEnumerable<string> serverNameQuery = farm.Servers
                .Where(server => server.Role != SPServerRole.Invalid && server.Status == SPObjectStatus.Online)
                .Select(server => server.Name.ToLowerInvariant());
                serverNames.AddRange(serverNameQuery);
            });
            GeneralUtilities.SetCachedProperty("RenmeTo::ServerNames", string.Join(",", serverNames.ToArray()));

            return serverNames;
        }

        /// <summary>
        /// Serializes a new default License to XML, encrypts it and saves it as the farm key, which
        /// also clears the cached License. GetLicense calls it inside an elevated block.
        /// </summary>
        internal static License SetDefaultTrialKey()
        {
            License license = new License();
            XmlDocument xml = new XmlDocument();
            xml = license.GetXml();
            string encrypted = Utilities.Encryption.EncryptString(xml.OuterXml);
            LicenseManagement.SaveLicenseKey(encrypted);
            return license;
        }

        /// <summary>
        /// useCache chooses GetCachedLicense, which may return a License up to 15 minutes old, over
        /// a fresh read of the farm property.
        /// </summary>
        internal static bool IsLicenseValid(bool useCache)
        {
            if (useCache == false)
            {
                return LicenseManagement.IsLicenseValid(GetLicense());
            }
            else
            {
                return LicenseManagement.IsLicenseValid(GetCachedLicense());
            }
        }

        /// <summary>
        /// The first failing check decides, in this order: SharePoint version, product version
        /// range, expiration, contact details, then server limit. Trial types return before the
        /// server check, Express, Standard and Enterprise each run it, and any other type that
        /// passes the earlier checks is valid.
        /// </summary>
        internal static bool IsLicenseValid(License license)
        {
            if (license == null) return false;

            //Check the SharePoint version first as there is no way to process any further otherwise.
            bool isValid = IsSharePointVersionValid(license);
            if (isValid == false) return false;

            // Check that the license supports that version of RenmeTo

            isValid = IsVersionValid(license);
            if (isValid == false) return false;

            isValid = IsNotExpired(license);
            if (isValid == false) return false;

            // Make sure company provided
            isValid = IsContactValid(license);
            if (isValid == false) return false;

            // If there are no restrictions, return true
            if ((license.LicenseType == LicenseType.ExpressTrial) || (license.LicenseType == LicenseType.StandardTrial) || (license.LicenseType == LicenseType.EnterpriseTrial))
            {
                return true;
            }
            if (license.LicenseType == LicenseType.Express)
            {
                isValid = IsServersValid(license);
                if (isValid == false) return false;
            }
            if (license.LicenseType == LicenseType.Standard)
            {
                isValid = IsServersValid(license);
                if (isValid == false) return false;
            }

            if (license.LicenseType == LicenseType.Enterprise)
            {
                isValid = IsServersValid(license);
                if (isValid == false) return false;
            }

            return true;

        }

        /// <summary>
        /// Only a license for all versions or one marked SharePoint 2016 passes; any other value
        /// fails without a log entry.
        /// </summary>
        internal static bool IsSharePointVersionValid(License license)
        {
            if (license.
                SharePointVersion == SharePointVersion.All) return true;

            return (license.SharePointVersion == SharePointVersion.SharePoint2016);
        }

        /// <summary>
        /// Unrestricted licenses pass without reading server names. With Restricted, the licensed
        /// count must be at least the number of online servers: 3 passes with 3 servers and fails
        /// with 4. With ServerNames, every farm name must be listed; farm names are lowercase, so
        /// entries match only if stored lowercase, and an empty farm list passes. Any other type
        /// leaves hasMatch false.
        /// </summary>
        internal static bool IsServersValid(License license)
        {
            if (license.ServerRestrictionType == ServerRestrictionType.Unrestricted)
            {
                return true;
            }

            List<string> serverNames = GetServerNames();
            bool hasMatch = false;

            //If the licensed supports counts, compare onlineServerCount to license.Count
            if (license.ServerRestrictionType == ServerRestrictionType.Restricted)
            {
                hasMatch = (license.RestrictedCount >= serverNames.Count);
            }
            //If the licensed supports server restrictions, collect the server names that RenmeTo is deployed to
            else if (license.ServerRestrictionType == ServerRestrictionType.ServerNames)
            {
                hasMatch = (serverNames.All(serverName => license.ServerNames.Contains(serverName.ToLowerInvariant())));
            }

            if (hasMatch == false)
            {
                LoggingService.LogError(LoggingCategories.Licensing, string.Format("The license is invalid due to a server mismatch. ServerRestrictionType = {0}, serverNames = {1}", license.ServerRestrictionType, string.Join(",", serverNames.ToArray())));
            }

            return hasMatch;
        }

        /// <summary>
        /// A null Expiration never expires. Otherwise the license stays valid up to and including
        /// the expiry instant, compared with local DateTime.Now: an expiry at noon passes at 11:59
        /// and fails at 12:01.
        /// </summary>
        internal static bool IsNotExpired(License license)
        {
            bool notExpired = true;
            if (license.Expiration != null)
            {
                notExpired = (license.Expiration.Value >= DateTime.Now);
            }
            if (!notExpired)
            {
                LoggingService.LogError(LoggingCategories.Licensing, string.Format("The license is invalid due to expiration. Expires = {0}", (license.Expiration == null) ? "''" : license.Expiration.Value.ToString()));
            }
            return notExpired;
        }

        internal static bool IsVersionValid(License license)
        {

            Version version = GetRenmeToVersion();
            bool isVersion = (license.VersionStart <= version) && (license.VersionEnd >= version);
            if (isVersion == false)
            {
                LoggingService.LogError(LoggingCategories.Licensing, string.Format("The license is invalid due to a version conflict. Version = {0}, VersionStart = {1}, VersionEnd = {2}", version.ToString(), license.VersionStart.ToString(), license.VersionEnd.ToString()));
            }

            return isVersion;
        }

        /// <summary>
        /// Requires e-mail, company name and contact name to be non-empty; unlike the other checks
        /// this failure is not logged.
        /// </summary>
        internal static bool IsContactValid(License license)
        {
            if ((string.IsNullOrEmpty(license.ContactEmail)) || (string.IsNullOrEmpty(license.CompanyName)) || (string.IsNullOrEmpty(license.ContactName)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the Enterprise and Enterprise trial types allow analytics; whether the license is
        /// valid is not checked here.
        /// </summary>
        internal static bool IsAnalyticsSuported(License license)
        {
            return ((license.LicenseType == LicenseType.EnterpriseTrial) || (license.LicenseType == LicenseType.Enterprise));
        }

        internal static Version GetRenmeToVersion()
        {
            Assembly myAssembly = null;
            try
            {
                myAssembly = Assembly.GetExecutingAssembly();
            }
            catch
            {
            }
            if (myAssembly != null)
            {
                object[] customAttributes = myAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);
                if (customAttributes.Length > 0) return new Version(((AssemblyFileVersionAttribute)customAttributes[0]).Version);
            }
            return new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Sends an activation report: the Base64 license XML, farm id and build version, the
        /// current Windows account, server list and product version are serialized to JSON and
        /// posted. Every exception, including network errors, is swallowed, so callers never learn
        /// whether the report arrived.
        /// </summary>
        internal static void SubmitLicenseInfo(License license)
        {
            try
            {
                // Stays UNKNOWN when the Windows identity cannot be read.
                string userLogin = "UNKNOWN";
                try
                {
                    userLogin = WindowsIdentity.GetCurrent().Name;
                }
                catch { }
                string xml = license.GetXml().OuterXml;

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xml);
                xml = System.Convert.ToBase64String(bytes);

                // A failure while listing servers keeps the entries gathered before it.
                string servers = string.Empty;
                try
                {
                    foreach (SPServer server in SPFarm.Local.Servers)
                    {
                        if (server.Role != SPServerRole.Invalid)
                            servers = servers +
                                string.Format("Name=\"{0}\", Role=\"{1}\", Status=\"{2}\"; ", server.Name, server.Role, server.Status);
                    }
                }
                catch { }

                OnPremLicenseActivation onPremLicenseActivation = new OnPremLicenseActivation
                {
                    LicenseKey = xml,
                    FarmId = (SPFarm.Local).Id,
                    UserLogin = userLogin,
                    SharePointVersion = SPFarm.Local.BuildVersion.ToString(),
                    RenmeToVersion = LicenseManagement.GetRenmeToVersion().ToString(),
                    Servers = servers.Trim()
                };

                JavaScriptSerializer ser = new JavaScriptSerializer();
                var data = ser.Serialize(onPremLicenseActivation);
                bytes = System.Text.Encoding.UTF8.GetBytes(data);

                WebRequest request = WebRequest.Create("https://licensing.example/api/onprem/licenseactivation");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                // The request is sent by GetResponse; a non-success status throws a WebException,
                // which the outer catch absorbs.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                    request.GetResponse();
                }
            }
            catch { }
        }
    }
}
