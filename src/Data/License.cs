/*
 * Holds license terms: type, SharePoint version, optional expiry, allowed product version range,
 * contact details and server restrictions. A new License starts as a 30-day standard trial with no
 * server restriction and a version range taken from the running assembly's file version. The
 * string constructor then optionally decrypts a key, loads it as XML and overwrites those values
 * through SetFromXml. GetXml writes the element and attribute layout that SetFromXml reads, so a
 * license can be turned into XML and parsed back.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Utilities;
using System.Xml;
using System.Globalization;
using System.Reflection;

namespace ZentaRel.RenmeTo.Data {
    [Serializable]
    public class License {

        internal SharePointVersion SharePointVersion { get; set; }
        internal LicenseType LicenseType { get; set; }
        /// <summary>
        /// Null when the key XML has no Expiration attribute; both constructors start it at 30 days
        /// after the local current time.
        /// </summary>
        internal DateTime? Expiration { get; set; }
        internal Version VersionStart { get; set; }
        internal Version VersionEnd { get; set; }
        internal string CompanyName { get; set; }
        internal string ContactName { get; set; }
        internal string ContactEmail { get; set; }
        internal string ContactPhone { get; set; }
        internal string Address { get; set; }
        internal string Notes { get; set; }

        /// <summary>
        /// Decides whether RestrictedCount or ServerNames holds the restriction: RestrictedCount is
        /// only read and written for Restricted, and ServerNames only when neither Unrestricted nor
        /// Restricted applies.
        /// </summary>
        internal ServerRestrictionType ServerRestrictionType { get; set; }
        internal int RestrictedCount { get; set; }
        internal List<string> ServerNames { get; set; }

        public License() {
            this.ServerNames = new List<string>();
            this.ServerRestrictionType = ServerRestrictionType.Unrestricted;
            this.LicenseType = LicenseType.StandardTrial;
            this.SharePointVersion = SharePointVersion.All;
            this.Expiration = DateTime.Now.AddDays(30);
            this.InitializeVersions();
        }

        /// <summary>
        /// Checks if the license is trial.
        /// </summary>
        /// <returns>true if license type is NONE or STD-TRIAL or ENT-TRIAL. false otherwise.</returns>
        public bool IsTrial {
            get {
                // GetXml relies on this to write an Unrestricted server element for every trial,
                // whatever ServerRestrictionType holds.
                return (this.LicenseType == LicenseType.ExpressTrial || this.LicenseType == LicenseType.StandardTrial || this.LicenseType == LicenseType.EnterpriseTrial);
            }
        }

        public License(string licenseKey, bool isEncrypted) {

            // The same defaults as the parameterless constructor are set first, so anything
            // SetFromXml leaves untouched, such as Notes when the key has none, keeps its default.
            this.ServerNames = new List<string>();
            this.ServerRestrictionType = ServerRestrictionType.Unrestricted;
            this.LicenseType = LicenseType.StandardTrial;
            this.SharePointVersion = SharePointVersion.All;
            this.Expiration = DateTime.Now.AddDays(30);
            this.InitializeVersions();

            if(isEncrypted) {
                try {
                    // Any decryption error is logged and rethrown as SPException, so callers see
                    // one exception type for a bad key.
                    licenseKey = Encryption.DecryptString(licenseKey);
                } catch(Exception e) {
                    LoggingService.LogError(LoggingCategories.Licensing, "Unable to decrypt license key!", e);
                    throw new SPException("Unable to decrypt license key!", e);
                }
            }

            XmlDocument xml;
            try {
                xml = new XmlDocument();
                // With no resolver set, LoadXml does not fetch external DTDs or entities that the
                // key refers to.
                xml.XmlResolver = null;
                xml.LoadXml(licenseKey);
                // Errors from LoadXml and from SetFromXml, such as a missing Type attribute or a
                // malformed version string, end up in the same SPException.
                this.SetFromXml(xml);
            } catch(Exception e) {
                LoggingService.LogError(LoggingCategories.Licensing, "Unable to parse license key XML!", e);
                throw new SPException("Unable to parse license key XML!", e);
            }

        }

        private void InitializeVersions() {

            var assem = (Assembly)null;
            try {
                assem = Assembly.GetExecutingAssembly();
            } catch {
            }

            if(assem != null) {

                var attribs = assem.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);
                if(attribs.Length > 0) {
                    var version = new Version(((AssemblyFileVersionAttribute)attribs[0]).Version);
                    this.VersionStart = version;
                    this.VersionEnd = new Version(version.Major, version.Minor, 99, 99);
                }
            }

        }

        /// <summary>
        /// Overwrites this license from a key document. Type and SharePointVersion are parsed
        /// case-insensitively. GetAttribute returns an empty string for a missing attribute, so a
        /// missing Type, SharePointVersion, VersionStart or VersionEnd throws, while an empty
        /// Expiration gives null.
        /// </summary>
        internal void SetFromXml(XmlDocument xml) {

            var node = xml.DocumentElement;
            this.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), node.GetAttribute("Type"), true);
            this.SharePointVersion = (SharePointVersion)Enum.Parse(typeof(SharePointVersion), node.GetAttribute("SharePointVersion"), true);
            if(string.IsNullOrEmpty(node.GetAttribute("Expiration")) == false) {
                this.Expiration = DateTime.Parse(node.GetAttribute("Expiration"), CultureInfo.InvariantCulture);
            } else {
                this.Expiration = null;
            }
            this.VersionStart = new Version(node.GetAttribute("VersionStart"));
            this.VersionEnd = new Version(node.GetAttribute("VersionEnd"));

            // Notes
            var notesNode = (node.SelectSingleNode("//Notes")) as XmlElement;
            // The // path searches the whole document, not only below the root. When no Notes
            // element exists, Notes keeps its current value, unlike the Company fields below,
            // which are cleared.
            if(notesNode != null) {
                this.Notes = notesNode.InnerText;
            }

            // Company
            var company = (node.SelectSingleNode("//Company")) as XmlElement;
            if(company != null) {
                this.CompanyName = company.GetAttribute("CompanyName");
                this.ContactName = company.GetAttribute("ContactName");
                this.ContactEmail = company.GetAttribute("ContactEmail");
                this.ContactPhone = company.GetAttribute("ContactPhone");
                this.Address = company.SelectSingleNode("Address").InnerText;
            } else {
                this.CompanyName = null;
                this.ContactName = null;
                this.ContactEmail = null;
                this.ContactPhone = null;
                this.Address = null;
            }

            // Servers
            var servers = (node.SelectSingleNode("//Servers")) as XmlElement;
            // Restriction state is reset and the list is cleared first, so a second SetFromXml
            // call doesn't keep names or counts from an earlier key.
            this.ServerRestrictionType = ServerRestrictionType.Unrestricted;
            this.RestrictedCount = 0;
            if(this.ServerNames == null) {
                this.ServerNames = new List<string>();
            }
            this.ServerNames.Clear();
            if(servers != null) {
                // The first matching form wins: an Unrestricted child, then a Restricted child
                // with a Count, then Server elements. A Servers element holding both Unrestricted
                // and Restricted is read as unrestricted.
                if(servers.SelectSingleNode("Unrestricted") != null) {
                    this.ServerRestrictionType = ServerRestrictionType.Unrestricted;
                    return;
                } else if(servers.SelectSingleNode("Restricted") != null) {
                    var restricted = (servers.SelectSingleNode("Restricted")) as XmlElement;
                    if(restricted != null) {
                        this.ServerRestrictionType = ServerRestrictionType.Restricted;
                        this.RestrictedCount = int.Parse(restricted.GetAttribute("Count"));
                        return;
                    }
                } else {
                    // This // path collects Server elements anywhere in the document, not only
                    // inside Servers, and each name is lowercased.
                    var serversNodes = servers.SelectNodes("//Server");
                    if(serversNodes != null) {
                        this.ServerRestrictionType = ServerRestrictionType.ServerNames;
                        foreach(XmlElement sn in serversNodes) {
                            this.ServerNames.Add(sn.GetAttribute("Name").ToLowerInvariant());
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds the key document in the layout SetFromXml reads. Expiration is written with the
        /// invariant culture, matching the invariant parse there, and is left out when null so it
        /// reads back as null. Notes and Company elements are always written.
        /// </summary>
        internal XmlDocument GetXml() {

            var xml = new XmlDocument();

            // License
            var root = xml.CreateElement("License");
            xml.AppendChild(root);
            root.SetAttribute("Type", this.LicenseType.ToString());
            root.SetAttribute("SharePointVersion", this.SharePointVersion.ToString());
            if(this.Expiration != null) {
                root.SetAttribute("Expiration", this.Expiration.Value.ToString(CultureInfo.InvariantCulture));
            }
            root.SetAttribute("VersionStart", this.VersionStart.ToString());
            root.SetAttribute("VersionEnd", this.VersionEnd.ToString());

            // Notes
            var notes = xml.CreateElement("Notes");
            root.AppendChild(notes);
            notes.InnerText = this.Notes;

            // Company
            var company = xml.CreateElement("Company");
            root.AppendChild(company);
            company.SetAttribute("CompanyName", this.CompanyName);
            company.SetAttribute("ContactName", this.ContactName);
            company.SetAttribute("ContactEmail", this.ContactEmail);
            company.SetAttribute("ContactPhone", this.ContactPhone);
            var address = xml.CreateElement("Address");
            company.AppendChild(address);
            address.InnerText = this.Address;

            // Servers
            var servers = xml.CreateElement("Servers");
            root.AppendChild(servers);
            if(this.IsTrial) {
                // If we are trial then no restriction allowed
                servers.AppendChild(xml.CreateElement("Unrestricted"));
            } else if(this.ServerRestrictionType == ServerRestrictionType.Unrestricted) {
                // Explicitly set unrestricted servers
                servers.AppendChild(xml.CreateElement("Unrestricted"));
            } else if(this.ServerRestrictionType == ServerRestrictionType.Restricted) {
                var restricted = xml.CreateElement("Restricted");
                servers.AppendChild(restricted);
                restricted.SetAttribute("Count", this.RestrictedCount.ToString());
            } else {
                // Every restriction type other than Unrestricted and Restricted writes one Server
                // element per stored name. An empty list writes an empty Servers element, which
                // SetFromXml reads back as ServerNames with no names.
                foreach(var serverName in this.ServerNames) {
                    var el = xml.CreateElement("Server");
                    servers.AppendChild(el);
                    el.SetAttribute("Name", serverName.ToLowerInvariant());
                }
            }
            return xml;
        }

    }
}
