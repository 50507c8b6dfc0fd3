// Stand-in for SharePoint's Microsoft.SharePoint folders and files (called members only); not
// Microsoft's code. Folders and files are items of their list, addressed by list-relative paths.
using System;
using System.Collections;
using System.IO;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        internal readonly ListState List;     // null when the URL is in no list (then Exists is false)
        internal readonly string Path;        // relative to the list's root folder ("" = root); web-relative when List is null
        Hashtable original, properties;

        internal SPFolder(SPWeb web, ListState list, string path)
        {
            ParentWeb = web;
            List = list;
            Path = path ?? "";
        }

        public SPWeb ParentWeb { get; }
        public bool Exists => List != null && (Path == "" || List.Find(Path, SPFileSystemObjectType.Folder) != null);
        public string Url => List == null ? Path : RootHooks.Join(List.Url, Path);
        public string Name => RootHooks.Leaf(Url);
        public string ServerRelativeUrl => RootHooks.Join(ParentWeb.ServerRelativeUrl, Url);
        public SPDocumentLibrary DocumentLibrary => List != null && List.IsLibrary ? new SPDocumentLibrary(List, ParentWeb) : null;
        public SPFileCollection Files => new SPFileCollection(this);

        // A copy of the folder's bag; Update() saves the changes.
        public Hashtable Properties
        {
            get
            {
                if (properties == null) { original = new Hashtable(Store); properties = new Hashtable(original); }
                return properties;
            }
        }

        public void Update()
        {
            if (properties == null) return;
            RootHooks.Save(Store, original, properties);
            original = new Hashtable(properties);
        }

        Hashtable Store =>
            !Exists ? throw new FileNotFoundException("The folder " + Url + " does not exist.")
            : Path == "" ? List.RootFolderProperties : List.Find(Path, SPFileSystemObjectType.Folder).FolderProperties;
    }

    public class SPFile
    {
        public enum SPCheckOutType { Online = 0, Offline = 1, None = 2 }

        readonly ListState list;
        readonly string path;

        internal SPFile(ListState list, string path)
        {
            this.list = list;
            this.path = path ?? "";
        }

        ItemState Item => list?.Find(path, SPFileSystemObjectType.File);
        ItemState Existing => Item ?? throw new FileNotFoundException("The file " + Url + " does not exist.");
        public string Url => list == null ? path : RootHooks.Join(list.Url, path);

        public string Name => RootHooks.Leaf(path);
        public bool Exists => Item != null;
        public SPCheckOutType CheckOutType => Item?.CheckedOutBy == null ? SPCheckOutType.None : SPCheckOutType.Online;
        public SPUser CheckedOutByUser => Item?.CheckedOutBy;
        public DateTime CheckedOutDate => Item?.CheckedOutDate ?? DateTime.MinValue;

        public void CheckOut()
        {
            var item = Existing;
            if (item.CheckedOutBy != null) throw new SPException("The file \"" + Url + "\" is checked out for editing by " + item.CheckedOutBy.LoginName + ".");
            item.CheckedOutBy = RootHooks.Owner;
            item.CheckedOutDate = DateTime.Now;
        }

        /// <summary>
        /// The check-in comment is dropped and no version is kept, unlike SharePoint, which records
        /// the comment with the new version.
        /// </summary>
        public void CheckIn(string checkinComment)
        {
            var item = CheckedOut();
            item.CheckedOutBy = null;
            Touch(item);
        }

        /// <summary>
        /// Only the checkout mark is cleared, so content saved during the checkout stays, whereas
        /// SharePoint discards those changes.
        /// </summary>
        public void UndoCheckOut() => CheckedOut().CheckedOutBy = null;

        ItemState CheckedOut()
        {
            var item = Existing;
            if (item.CheckedOutBy == null) throw new SPException("The file \"" + Url + "\" is not checked out.");
            return item;
        }

        /// <summary>
        /// checkRequiredFields has no effect here, unlike SharePoint, which validates required
        /// fields when it is true.
        /// </summary>
        public void SaveBinary(byte[] file, bool checkRequiredFields)
        {
            var item = Existing;
            if (list.ForceCheckout && item.CheckedOutBy == null) throw new SPException("The file \"" + Url + "\" must be checked out before it can be changed.");
            item.Content = (byte[])file.Clone();
            Touch(item);
        }

        // Not called by the product (a real SPFile member): lets tests read the stored bytes back.
        public byte[] OpenBinary() => (byte[])Existing.Content.Clone();

        public void Delete() => list.Items.Remove(Existing);

        internal static void Touch(ItemState item)
        {
            item.Values[SPBuiltInFieldId.Modified] = DateTime.Now;
            item.Values[SPBuiltInFieldId.Editor] = RootHooks.Normalize(RootHooks.Owner);
        }
    }

    public class SPFileCollection
    {
        readonly SPFolder folder;
        internal SPFileCollection(SPFolder folder) { this.folder = folder; }

        // urlOfFile is relative to the folder, or server-relative / absolute.
        public SPFile Add(string urlOfFile, byte[] file, SPFileCollectionAddParameters parameters)
        {
            var web = folder.ParentWeb;
            string path = RootHooks.Join(folder.Path, urlOfFile);
            var list = urlOfFile.StartsWith("/") || urlOfFile.Contains("://") ? web.FindList(urlOfFile, out path) : folder.Exists ? folder.List : null;
            if (list == null) throw new FileNotFoundException("The folder for " + urlOfFile + " does not exist.");
            var item = list.Find(path, SPFileSystemObjectType.File);
            if (item != null)
            {
                if (!parameters.Overwrite) throw new SPException("A file with the name " + RootHooks.Join(list.Url, path) + " already exists.");
                SPFile.Touch(item);
            }
            else
            {
                new SPListItem(SPList.Wrap(list, web), SPFileSystemObjectType.File, path).Update();
                item = list.Find(path, SPFileSystemObjectType.File);
                if (list.ForceCheckout) { item.CheckedOutBy = RootHooks.Owner; item.CheckedOutDate = DateTime.Now; }
            }
            item.Content = (byte[])file.Clone();
            return new SPFile(list, path);
        }
    }

    public class SPFileCollectionAddParameters
    {
        public bool Overwrite { get; set; }
        public bool CheckRequiredFields { get; set; }
        public bool AutoCheckoutOnInvalidData { get; set; }
        public bool ThrowOnVirusFound { get; set; }
    }
}
