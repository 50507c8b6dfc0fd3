using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZentaRel.RenmeTo.Data
{
    public class ListItemCollection
    {
        private SPListItemCollection ItemCollection { get; set; }
        private SPQuery Query { get; set; }

        public ListItemCollection(SPList list, SPQuery query)
        {
            ItemCollection = list.GetItems(query);
            Query = query;
        }

        /// <summary>
        /// Stays -1 in this class, so Count always reports the page currently held.
        /// </summary>
        private int _count = -1;
        public int Count
        {
            get { return _count == -1 ? ItemCollection.Count : _count; }
        }

        /// <summary>
        /// Loads the next page into ItemCollection on the first call, or once startIndex passes the
        /// rows already held. It reuses and changes the StartPosition of the shared query. The last
        /// page, which has no position of a next page, is kept.
        /// </summary>
        public void Fill(int startIndex)
        {
            if (ItemCollection.ListItemCollectionPosition != null && (this.Query.StartPosition == null || startIndex >= ItemCollection.Count))
            {
                this.Query.StartPosition = ItemCollection.ListItemCollectionPosition;
                ItemCollection = ItemCollection.List.GetItems(this.Query);
            }
        }

        public bool Contains(int item)
        {
            return ItemCollection.ContainsListItemId(item);
        }
    }
}
