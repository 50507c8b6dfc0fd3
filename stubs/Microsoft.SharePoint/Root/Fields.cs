// Stand-in for SharePoint's Microsoft.SharePoint fields and field values (called members only); not
// Microsoft's code. Field values keep SharePoint's text forms: "url, description" and ";#a;#b;#".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPAddFieldOptions
    {
        Default = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32
    }

    public class SPField
    {
        internal SPField(Guid id, string internalName, string staticName, string title, string type)
        {
            Id = id; InternalName = internalName; StaticName = staticName; Title = title; TypeAsString = type;
        }

        public Guid Id { get; }
        public string InternalName { get; }
        public string StaticName { get; }
        public string Title { get; }
        public string TypeAsString { get; }

        /// <summary>
        /// Lists here start with only these six fields, where a SharePoint list has many more
        /// built-in fields.
        /// </summary>
        internal static IEnumerable<SPField> BuiltIn() => new[]
        {
            new SPField(SPBuiltInFieldId.Title, "Title", "Title", "Title", "Text"),
            new SPField(SPBuiltInFieldId.ID, "ID", "ID", "ID", "Counter"),
            new SPField(SPBuiltInFieldId.Created, "Created", "Created", "Created", "DateTime"),
            new SPField(SPBuiltInFieldId.Modified, "Modified", "Modified", "Modified", "DateTime"),
            new SPField(SPBuiltInFieldId.Author, "Author", "Author", "Created By", "User"),
            new SPField(SPBuiltInFieldId.Editor, "Editor", "Editor", "Modified By", "User"),
        };
    }

    public class SPFieldCollection
    {
        readonly ListState list;
        internal SPFieldCollection(ListState list) { this.list = list; }

        // Reads <Field ID Name StaticName DisplayName Type .../>; returns the internal name.
        public string AddFieldAsXml(string strXml, bool addToDefaultView, SPAddFieldOptions op)
        {
            var x = XElement.Parse(strXml);
            string Attr(string n) => (string)x.Attribute(n);
            string name = Attr("Name") ?? Attr("StaticName") ?? Attr("DisplayName");
            var id = Attr("ID") != null ? new Guid(Attr("ID")) : Guid.NewGuid();
            if (list.Fields.Any(f => f.InternalName == name || f.Id == id))
                throw new SPException("A duplicate field name \"" + name + "\" was found.");
            list.Fields.Add(new SPField(id, name, Attr("StaticName") ?? name, Attr("DisplayName") ?? name, Attr("Type") ?? "Text"));
            return name;
        }

        public SPField GetFieldByInternalName(string strName) =>
            list.Fields.FirstOrDefault(f => f.InternalName == strName) ?? throw new ArgumentException("Value does not fall within the expected range.");

        public bool ContainsFieldWithStaticName(string staticName) => list.Fields.Any(f => f.StaticName == staticName);
    }

    public class SPFieldUrlValue
    {
        public SPFieldUrlValue() { }

        // "url, description"; commas inside the URL are doubled.
        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            var url = new StringBuilder();
            for (int i = 0; i < fieldValue.Length; i++)
            {
                if (fieldValue[i] == ',' && i + 1 < fieldValue.Length && fieldValue[i + 1] == ',') { url.Append(','); i++; }
                else if (fieldValue[i] == ',' && i + 1 < fieldValue.Length && fieldValue[i + 1] == ' ') { Description = fieldValue.Substring(i + 2); break; }
                else url.Append(fieldValue[i]);
            }
            Url = url.ToString();
        }

        public string Url { get; set; }
        public string Description { get; set; }

        public override string ToString() => (Url ?? "").Replace(",", ",,") + ", " + Description;
    }

    public class SPFieldMultiChoiceValue
    {
        readonly List<string> values = new List<string>();

        public SPFieldMultiChoiceValue() { }

        public SPFieldMultiChoiceValue(string fieldValue)
        {
            if (fieldValue != null) values.AddRange(fieldValue.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
        }

        public int Count => values.Count;
        public string this[int index] => values[index];
        public void Add(string value) => values.Add(value);

        public override string ToString() => values.Count == 0 ? "" : ";#" + string.Join(";#", values) + ";#";
    }
}
