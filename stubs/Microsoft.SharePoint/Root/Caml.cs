// Stand-in for SharePoint's Microsoft.SharePoint.SPQuery and its CAML evaluation (the subset the product
// builds: Where/And/Or/Eq/Neq/IsNull/IsNotNull, OrderBy, RowLimit); not Microsoft's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public SPListItemCollectionPosition StartPosition { get; set; }   // not a real SPQuery member; only dead code uses it
    }

    internal static class Caml
    {
        // The list's items (folders left out) that match the query, in its order, at most rowLimit (0 = all).
        public static IEnumerable<ItemState> Run(ListState list, string query, uint rowLimit)
        {
            IEnumerable<ItemState> items = list.Items.Where(i => i.Type != SPFileSystemObjectType.Folder).OrderBy(i => i.Id).ToList();
            if (!string.IsNullOrWhiteSpace(query))
            {
                var root = XElement.Parse("<Query>" + query + "</Query>");
                var where = root.Element("Where")?.Elements().FirstOrDefault();
                if (where != null) items = items.Where(i => Matches(list, i, where)).ToList();
                var order = root.Element("OrderBy");
                if (order != null)
                {
                    IOrderedEnumerable<ItemState> sorted = null;
                    foreach (var fieldRef in order.Elements("FieldRef"))
                    {
                        var field = Field(list, fieldRef);
                        bool descending = string.Equals((string)fieldRef.Attribute("Ascending"), "false", StringComparison.OrdinalIgnoreCase);
                        Func<ItemState, object> key = i => i.Values.TryGetValue(field.Id, out var v) ? v : null;
                        sorted = sorted == null
                            ? (descending ? items.OrderByDescending(key, ValueComparer.Instance) : items.OrderBy(key, ValueComparer.Instance))
                            : (descending ? sorted.ThenByDescending(key, ValueComparer.Instance) : sorted.ThenBy(key, ValueComparer.Instance));
                    }
                    if (sorted != null) items = sorted.ToList();
                }
            }
            return rowLimit > 0 ? items.Take((int)rowLimit) : items;
        }

        static SPField Field(ListState list, XElement fieldRef)
        {
            string name = (string)fieldRef.Attribute("Name");
            return list.Fields.FirstOrDefault(f => f.InternalName == name)
                ?? throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields.");
        }

        static bool Matches(ListState list, ItemState item, XElement node)
        {
            switch (node.Name.LocalName)
            {
                case "And": return node.Elements().All(e => Matches(list, item, e));
                case "Or": return node.Elements().Any(e => Matches(list, item, e));
            }
            var field = Field(list, node.Element("FieldRef"));
            // Every field type is compared as invariant text ignoring case, and the Value's Type
            // is not read, so a Number value "1.0" does not equal a stored 1, which SharePoint
            // compares as numbers.
            string text = item.Values.TryGetValue(field.Id, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
            string value = node.Element("Value")?.Value ?? "";
            // A MultiChoice value equals a given choice when any of its ";#" choices does.
            var multi = new SPFieldMultiChoiceValue(text);
            var choices = field.TypeAsString == "MultiChoice" ? Enumerable.Range(0, multi.Count).Select(i => multi[i]) : new[] { text };
            bool equal = choices.Any(c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase));
            switch (node.Name.LocalName)
            {
                case "Eq": return text != "" && equal;
                case "Neq": return text != "" && !equal;   // empty (null) values match neither Eq nor Neq, as in SQL
                case "IsNull": return text == "";
                case "IsNotNull": return text != "";
                // Lt, Gt, Leq, Geq, Contains, BeginsWith, In and the other operators SharePoint
                // accepts end up here.
                default: throw new NotSupportedException("CAML element " + node.Name.LocalName + " is not supported by the stand-in.");
            }
        }

        class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (a.GetType() == b.GetType() && a is IComparable c && !(a is string)) return c.CompareTo(b);
                return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}
