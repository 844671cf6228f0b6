// Stand-in for the host SDK's fully qualified item id (FQID) and its XML form.
using System;
using System.Xml;

namespace VideoOS.Platform
{
    public enum FolderType
    {
        No
    }

    public class FQID
    {
        public Guid ServerId { get; set; }
        public Guid ObjectId { get; set; }
        public Guid ParentId { get; set; }
        public Guid Kind { get; set; }
        public FolderType FolderType { get; set; }

        public FQID()
        {
        }

        /// <summary>
        /// Reads the text that ToXmlNode().OuterXml gives.
        /// </summary>
        public FQID(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            ServerId = new Guid(root["ServerId"].InnerText);
            ObjectId = new Guid(root["ObjectId"].InnerText);
            ParentId = new Guid(root["ParentId"].InnerText);
            Kind = new Guid(root["Kind"].InnerText);
            FolderType = (FolderType)Enum.Parse(typeof(FolderType), root["FolderType"].InnerText);
        }

        public XmlNode ToXmlNode()
        {
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("FQID");
            doc.AppendChild(root);
            Add(root, "ServerId", ServerId.ToString());
            Add(root, "ObjectId", ObjectId.ToString());
            Add(root, "ParentId", ParentId.ToString());
            Add(root, "Kind", Kind.ToString());
            Add(root, "FolderType", FolderType.ToString());
            return root;
        }

        private static void Add(XmlElement root, string name, string value)
        {
            XmlElement element = root.OwnerDocument.CreateElement(name);
            element.InnerText = value;
            root.AppendChild(element);
        }

        internal FQID Copy()
        {
            return (FQID)MemberwiseClone();
        }
    }
}
