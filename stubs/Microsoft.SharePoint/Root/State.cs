// Stand-in for SharePoint's content storage behind Microsoft.SharePoint (sites, webs, lists, items);
// not Microsoft's code. Public objects (SPSite, SPWeb, SPList, SPListItem, ...) are handles onto these
// shared in-memory states, so a new handle sees what others saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal class SiteState
    {
        public Guid Id = Guid.NewGuid();
        public SPWebApplication WebApp;
        public string ServerRelativeUrl;
        public WebState RootWeb;
        public readonly Dictionary<Guid, SPFeatureDefinition> Features = new Dictionary<Guid, SPFeatureDefinition>();
    }

    internal class WebState
    {
        public Guid Id = Guid.NewGuid();
        public SiteState Site;
        public string ServerRelativeUrl, Name, Title;
        public readonly Hashtable AllProperties = new Hashtable();
        public readonly Hashtable Properties = new Hashtable();   // keys lower-cased, as StringDictionary does
        public readonly List<ListState> Lists = new List<ListState>();
        public SPGroup VisitorGroup;
    }

    internal class ListState
    {
        public Guid Id = Guid.NewGuid();
        public WebState Web;
        public string Title, Description, Url;   // Url is web-relative, e.g. "Lists/RenmeToHelpItems"
        public int Template;
        public bool Hidden, NoCrawl, EnableFolderCreation, ForceCheckout;
        public readonly List<SPField> Fields = new List<SPField>();
        public readonly List<ItemState> Items = new List<ItemState>();
        public readonly Hashtable RootFolderProperties = new Hashtable();
        public int NextId = 1;

        static readonly int[] LibraryTemplates = { 101, 109, 110, 111, 113, 114, 116, 119, 121, 123, 124, 130, 700, 851, 2100 };
        public bool IsLibrary => LibraryTemplates.Contains(Template);

        // Item (file or folder) at a list-relative path.
        public ItemState Find(string path, SPFileSystemObjectType type) =>
            Items.FirstOrDefault(i => i.Type == type && i.Path != null && string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    internal class ItemState
    {
        public int Id;
        public Dictionary<Guid, object> Values = new Dictionary<Guid, object>();
        public SPFileSystemObjectType Type = SPFileSystemObjectType.File;
        public string Path;                 // list-relative path of a file or folder; null for plain list items
        public byte[] Content;
        public readonly Hashtable FolderProperties = new Hashtable();
        public SPUser CheckedOutBy;
        public DateTime CheckedOutDate;
    }

    internal static class RootHooks
    {
        // The one user of the stand-in: owner and administrator of every site, holding every right.
        public static readonly SPUser Owner = new SPUser(1, @"i:0#.w|renmeto\owner", "RenmeTo Owner", true);

        public static string Join(string a, string b)
        {
            if (string.IsNullOrEmpty(b)) return a;
            if (string.IsNullOrEmpty(a)) return b;
            return a.TrimEnd('/') + "/" + b.TrimStart('/');
        }

        public static string Leaf(string path) => path.TrimEnd('/').Substring(path.TrimEnd('/').LastIndexOf('/') + 1);

        public static string ServerRelative(string url)
        {
            if (url.Contains("://")) url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            url = "/" + url.Trim('/');
            return url;
        }

        public static bool IsUnder(string path, string root) =>
            root == "/" || path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

        public static IEnumerable<SPWebApplication> WebApplications() =>
            SPFarm.Local == null ? Enumerable.Empty<SPWebApplication>() : new SPWebServiceCollection(SPFarm.Local).SelectMany(s => s.WebApplications);

        public static SiteState FindSite(Guid id) =>
            WebApplications().SelectMany(w => w.Sites.States).FirstOrDefault(s => s.Id == id)
            ?? throw new FileNotFoundException("The site with the id " + id + " could not be found.");

        // The site whose URL is the longest prefix of the path, within the web application of the URL's authority.
        public static SiteState FindSite(Uri uri, bool required = true)
        {
            string path = ServerRelative(uri.ToString());
            var site = WebApplications()
                .Where(w => Uri.Compare(w.GetResponseUri(SPUrlZone.Default), uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                .SelectMany(w => w.Sites.States).Where(s => IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
            if (site == null && required) throw new FileNotFoundException("The site " + uri + " could not be found in the Web application.");
            return site;
        }

        // Applies the changes made to a handle's copy of a property bag (edited vs original) to the shared bag.
        public static void Save(Hashtable store, Hashtable original, Hashtable edited)
        {
            foreach (var key in original.Keys.Cast<object>().Where(k => !edited.ContainsKey(k)).ToList()) store.Remove(key);
            foreach (DictionaryEntry e in edited)
                if (!original.ContainsKey(e.Key) || !Equals(original[e.Key], e.Value)) store[e.Key] = e.Value;
        }

        public static object Normalize(object value)
        {
            if (value is SPFieldUrlValue || value is SPFieldMultiChoiceValue) value = value.ToString();
            if (value is SPUser u) value = u.ID + ";#" + u.Name;
            return value as string == "" ? null : value;
        }
    }
}
