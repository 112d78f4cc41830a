// Stand-in for the InForum framework's report document (.i3egl; the framework cannot be had): an
// ExternalDataSpace with the document's name, type, parameters, templates and output settings,
// optionally carrying its loaded data, read from and written to XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using InForum.DataEngine;
using Base = InForum.Document.Template.ExternalDataSpace;

namespace InForum.Document.Template.ExternalFormatedDocument
{
    public class ExternalSource : Base.ExternalSource
    {
    }

    public class ExternalMeasureSpace : Base.ExternalMeasureSpace
    {
    }

    public class ExternalDimensionSpace : Base.ExternalDimensionSpace
    {
    }

    public class ExternalParameter
    {
        public string Name;
        public string Value;
        /// <summary>'-' first marks a multi-value parameter.</summary>
        public string Reference;

        public ExternalParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ExternalParameters : List<ExternalParameter>
    {
        /// <summary>The value of the named parameter, or an empty string.</summary>
        public string GetValue(string name)
        {
            ExternalParameter p = Find(x => x.Name == name);
            return p != null && p.Value != null ? p.Value : string.Empty;
        }
    }

    public class ExternalTemplate
    {
        public string Folder;

        public ExternalTemplate(string folder)
        {
            Folder = folder;
        }
    }

    public class ExternalFormatedDocument : Base.ExternalDataSpace
    {
        public enum DocumentType { Report = 10, Cube = 11 }

        public string Name;
        public string Description;
        public string Vendor;
        /// <summary>4 PDF, 10 report, 11 cube, 16 Excel.</summary>
        public int DoumentType = (int)DocumentType.Report;
        public int VisualForm;
        public int Summary;
        public int ForceRDL;
        public string RdlTemplatePath;
        public string SplitColumn;
        public string OutputFile;
        /// <summary>Address of the data space engine that computes a repository document, or null.</summary>
        public string Engine;
        /// <summary>The repository document's token at the engine.</summary>
        public string Token;
        public byte[] SerializedAdditionalData;
        public ExternalParameters Parameters = new ExternalParameters();
        public List<ExternalTemplate> Templates = new List<ExternalTemplate>();
        /// <summary>Loaded data the document carries; written instead of its sources.</summary>
        public DataSpace Data;

        public ExternalFormatedDocument()
        {
        }

        public ExternalFormatedDocument(Stream stream)
        {
            XmlDocument xml = new XmlDocument { XmlResolver = null };
            xml.Load(stream);
            XmlElement root = xml.DocumentElement;
            Name = Attribute(root, "Name");
            Description = Attribute(root, "Description");
            DoumentType = Number(root, "DocumentType");
            Vendor = Attribute(root, "Vendor");
            VisualForm = Number(root, "VisualForm");
            Summary = Number(root, "Summary");
            ForceRDL = Number(root, "ForceRDL");
            RdlTemplatePath = Attribute(root, "RdlTemplatePath");
            SplitColumn = Attribute(root, "SplitColumn");
            OutputFile = Attribute(root, "OutputFile");
            Engine = Attribute(root, "Engine");
            Token = Attribute(root, "Token");
            foreach (XmlElement p in root.SelectNodes("Parameters/Parameter"))
                Parameters.Add(new ExternalParameter(p.GetAttribute("Name"), Attribute(p, "Value")) { Reference = Attribute(p, "Reference") });
            foreach (XmlElement t in root.SelectNodes("Templates/Template"))
                Templates.Add(new ExternalTemplate(t.GetAttribute("Folder")));
            ReadXml(root);
            string additions = Child(root, "Additions");
            if (additions != null)
                SerializedAdditionalData = Convert.FromBase64String(additions);
            string data = Child(root, "Data");
            if (data != null)
            {
                Data = new DataSpace();
                Data.Deserialize(new MemoryStream(Convert.FromBase64String(data)));
            }
        }

        protected override Base.ExternalSource NewSource() { return new ExternalSource(); }
        protected override Base.ExternalMeasureSpace NewMeasureSpace() { return new ExternalMeasureSpace(); }
        protected override Base.ExternalDimensionSpace NewDimensionSpace() { return new ExternalDimensionSpace(); }

        /// <summary>A {Name} macro in a source definition takes the parameter's value.</summary>
        protected override string MacroValue(string name)
        {
            ExternalParameter p = Parameters.Find(x => x.Name == name);
            return p != null ? p.Value ?? string.Empty : null;
        }

        /// <summary>The data the document carries, else the data its sources give.</summary>
        public override DataSpace GetDataSpace()
        {
            if (Data == null)
                return base.GetDataSpace();
            MemoryStream ms = new MemoryStream();
            Data.Serialize(ms);
            ms.Position = 0;
            DataSpace copy = new DataSpace();
            copy.Deserialize(ms);
            return copy;
        }

        /// <summary>
        /// Name, Description and DocumentType come first on the root, then parameters and
        /// templates, then the spaces (without sources when the document carries its data).
        /// </summary>
        public void WriteToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Document");
            writer.WriteAttributeString("Name", Name ?? string.Empty);
            writer.WriteAttributeString("Description", Description ?? string.Empty);
            writer.WriteAttributeString("DocumentType", DoumentType.ToString());
            WriteOptional(writer, "Vendor", Vendor);
            writer.WriteAttributeString("VisualForm", VisualForm.ToString());
            writer.WriteAttributeString("Summary", Summary.ToString());
            writer.WriteAttributeString("ForceRDL", ForceRDL.ToString());
            WriteOptional(writer, "RdlTemplatePath", RdlTemplatePath);
            WriteOptional(writer, "SplitColumn", SplitColumn);
            WriteOptional(writer, "OutputFile", OutputFile);
            WriteOptional(writer, "Engine", Engine);
            WriteOptional(writer, "Token", Token);
            writer.WriteStartElement("Parameters");
            foreach (ExternalParameter p in Parameters)
            {
                writer.WriteStartElement("Parameter");
                writer.WriteAttributeString("Name", p.Name ?? string.Empty);
                WriteOptional(writer, "Reference", p.Reference);
                WriteOptional(writer, "Value", p.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Templates");
            foreach (ExternalTemplate t in Templates)
            {
                writer.WriteStartElement("Template");
                writer.WriteAttributeString("Folder", t.Folder ?? string.Empty);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            WriteSpaces(writer, Data == null);
            if (SerializedAdditionalData != null)
                writer.WriteElementString("Additions", Convert.ToBase64String(SerializedAdditionalData));
            if (Data != null)
            {
                MemoryStream ms = new MemoryStream();
                Data.Serialize(ms);
                writer.WriteElementString("Data", Convert.ToBase64String(ms.ToArray()));
            }
            writer.WriteEndElement();
            writer.Flush();
        }
    }
}
