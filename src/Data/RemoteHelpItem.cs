/*
 * Data contract for a help item exchanged in serialized form. The contract name HelpItem, not the
 * class name, appears in the serialized data, so renaming the class does not change the format.
 */
using System.Runtime.Serialization;

namespace ZentaRel.RenmeTo.Data {
    [DataContract(Name = "HelpItem")]
    public class RemoteHelpItem {

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string RenmeToDescription { get; set; }

        [DataMember]
        public string RenmeToGroup { get; set; }

        [DataMember]
        public int RenmeToGroupSequence { get; set; }

        [DataMember]
        public string RenmeToIcon { get; set; }

        [DataMember]
        public string RenmeToMedia { get; set; }

        [DataMember]
        public string[] RenmeToPermissions { get; set; }

        [DataMember]
        public string[] RenmeToScope { get; set; }

        [DataMember]
        public bool RenmeToShowInNewWindow { get; set; }

        [DataMember]
        public string RenmeToSize { get; set; }

        [DataMember]
        public string RenmeToSourceId { get; set; }

        [DataMember]
        public string RenmeToViewer { get; set; }

        /// <summary>
        /// The metadata XML travels as a plain string; this class does not parse or check it.
        /// </summary>
        [DataMember]
        public string RenmeToMetadataXml { get; set; }

    }

}
