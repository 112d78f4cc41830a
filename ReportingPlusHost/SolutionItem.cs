/*
 * Builds tree entries for a document folder listing: a subfolder, a file shown with its shell
 * icon, or a document whose header text supplies its type, name, description and parameter names.
 * The static DocumentNames list gives the description for each image index. The extension
 * constructor appends an entry each time it adds an image, so the two lists must stay the same
 * length. The document constructor reads only as much of the file as it needs, and GetValue and
 * GetParameters pull attribute values from that text. CompareTo puts folders, ImageIndex 0, first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DomData.Controls;
using InForum.Resources;

namespace ReportingPlusHost
{
    /// <summary>
    /// This class represents each of the files existing in a Document folder.
    /// </summary>
    internal class SolutionItem : TreeItem, IComparable
    {
        private static string DOCUMENT_DESCRIPTION;
        private static List<string> DocumentNames;
        internal string Path;
        internal string Description;
        internal DateTime CreationDate;
        internal string AdditionalDescription;
        internal List<string> Parameters;
        internal bool ContainsData;

        /// <summary>
        /// Entries 0 to 5 describe the fixed images: the folder, a name format that takes the file
        /// name, and four document types. Entry 6 is empty, and later entries are added per
        /// extension.
        /// </summary>
        static SolutionItem()
        {
            var asm = Assembly.GetExecutingAssembly();
            DocumentNames = new List<string>();
            DocumentNames.Add(InForum.Resources.Text.GetLocal(asm, "GRFolder"));
            DocumentNames.Add(InForum.Resources.Text.GetLocal(asm, "DocName"));
            DocumentNames.Add(InForum.Resources.Text.GetLocal(asm, "GRDoc11"));
            DocumentNames.Add(InForum.Resources.Text.GetLocal(asm, "GRDoc10"));
            DocumentNames.Add(InForum.Resources.Text.GetLocal(asm, "GRDoc4"));
            DocumentNames.Add(InForum.Resources.Text.GetLocal(asm, "GRDoc16"));
            DocumentNames.Add(string.Empty);
            DOCUMENT_DESCRIPTION = InForum.Resources.Text.GetLocal(asm, "GeneralDocDesc");
        }

        internal SolutionItem(DirectoryInfo folder)
        {
            this.Path = folder.FullName;
            this.Text = folder.Name;
            ImageExpandedIndex = 1;
            Description = DocumentNames[0];
        }

        internal SolutionItem(FileInfo file, TreeControl mainControl,
            Dictionary<string, int> extensionMapper)
        {
            this.Path = file.FullName;
            this.CreationDate = file.LastWriteTime;
            this.Text = System.IO.Path.GetFileNameWithoutExtension(file.Name);
            string ext = file.Extension;
            int imgIdx;
            // The first file with an unseen extension extracts its icon, appends it to the shared
            // image list and records that index in the caller's map, so later files reuse it. Its
            // description formats the extension upper-cased with the dot turned into a space, so
            // .xlsx gives " XLSX".
            if (!extensionMapper.TryGetValue(ext, out imgIdx))
            {
                System.Drawing.Image img = null;
                try
                {
                    img = System.Drawing.Icon.ExtractAssociatedIcon(Path).ToBitmap();
                }
                catch {}
                if (img == null)
                {
                    img = SafeNativeMethods.ExtractIcon(Path);
                }
                // DocumentNames[imgIdx] below is only right while the image list and DocumentNames
                // have equal counts.
                imgIdx = mainControl.Images.Images.Count;
                mainControl.Images.Images.Add(img);
                extensionMapper.Add(ext, imgIdx);
                DocumentNames.Add(string.Format(DOCUMENT_DESCRIPTION, ext.ToUpper().Replace('.', ' ')));
            }
            this.ImageIndex = imgIdx;
            Description = DocumentNames[imgIdx];
        }

        internal SolutionItem(FileInfo file)
        {
            this.Path = file.FullName;
            this.CreationDate = file.LastWriteTime;
            this.Text = System.IO.Path.GetFileNameWithoutExtension(file.Name);
            // Try to open the document
            int restSize = 8000;
            byte[] restContent = null;
            while (restSize > 0)
            {
                FileStream stream = new FileStream(this.Path,FileMode.Open, FileAccess.Read, FileShare.Read);
                int toRead = (int)stream.Length;
                restContent = new byte[toRead > restSize ? restSize : toRead];
                stream.Read(restContent, 0, restContent.Length);
                stream.Close();
                restSize += 16000;
                if (restContent.Length == toRead)
                {
                    break;
                }
                // Check if we are going to read more than needed
                for (int offset = restContent.Length - 7; offset > 0; offset--)
                {
                    if (restContent[offset] == '<' && restContent[offset + 1] == 'F' && restContent[offset + 2] == 'i' && restContent[offset + 3] == 'e' && restContent[offset + 4] == 'l' && restContent[offset + 5] == 'd' && restContent[offset + 6] == ' ')
                    {
                        restSize = 0;
                        break;
                    }
                }
            }
            // Get the preamble section
            string document = System.Text.Encoding.UTF8.GetString(restContent);
            // The header is the text before the first "<Space " tag. Attributes are sought only
            // there, and ContainsData is true when no "<Source " tag follows it.
            int limit = document.IndexOf("<Space ");
            if (limit < 0)
            {
                limit = document.Length;
            }
            ContainsData = document.IndexOf("<Source ", limit) < 0;
            // Get the icon to be placed with the item
            string documentType = GetValue(document, "DocumentType=", limit);
            // Maps the stored DocumentType code onto the local image index. Other codes are shown
            // as reports.
            if (documentType != null && int.TryParse(documentType, out this.ImageIndex))
            {
                switch (this.ImageIndex)
                {
                    case 11:
                        //pivot
                        this.ImageExpandedIndex = this.ImageIndex = 2;
                        break;
                    case 10:
                        //crosstab
                        this.ImageExpandedIndex = this.ImageIndex = 3;
                        break;
                    case 4:
                        //chart
                        this.ImageExpandedIndex = this.ImageIndex = 4;
                        break;
                    case 16:
                        //pdf
                        this.ImageExpandedIndex = this.ImageIndex = 5;
                        break;
                    default:
                        this.ImageExpandedIndex = this.ImageIndex = 3;
                        break;
                }
            }
            // Get the proper text & description
            this.Description = GetValue(document, "Description=", limit);
            string name = GetValue(document, "Name=", limit);
            // A Name attribute replaces the shown file name. A missing Description is first built
            // from entry 1 with the file name, which is why that step precedes the Text change.
            if (!string.IsNullOrEmpty(name))
            {
                if (string.IsNullOrEmpty(Description))
                {
                    Description = string.Format(DocumentNames[1], this.Text);
                }
                this.Text = name;
            }
            if (!ContainsData)
            {
                GetParameters(document);
            }
            // Must come after the image index is fixed.
            if (string.IsNullOrEmpty(Description))
            {
                Description = DocumentNames[this.ImageIndex];
            }
        }

        /// <summary>
        /// Collects the Name value of each "&lt;Parameter " tag after "&lt;Parameters&gt;", which
        /// must not sit at offset 0; Parameters stays null when no name is kept.
        /// </summary>
        private void GetParameters(string documentContent)
        {
            int target = documentContent.IndexOf("<Parameters>");
            if (target > 0)
            {
                while (true)
                {
                    // The search starts at the last match position (the Parameters tag, then the
                    // name just read), so the next tag is found however short the last one was.
                    target = documentContent.IndexOf("<Parameter ", target);
                    if (target < 0)
                    {
                        break;
                    }
                    target = documentContent.IndexOf("Name=\"", target + "<Parameter ".Length);
                    if (target < 0)
                    {
                        break;
                    }
                    target += 6;
                    int end = documentContent.IndexOf("\"", target);
                    if (end < 0)
                    {
                        break;
                    }
                    // A Reference= within 20 characters after the name's closing quote skips the
                    // parameter unless its value starts with '-'. Offset 11 is the first character
                    // past the ten-character attribute and its opening quote.
                    int reference = documentContent.IndexOf("Reference=", end, Math.Min(20, documentContent.Length - end));
                    if (reference >= 0)
                    {
                        if (documentContent[reference+11] != '-')
                        {
                            continue;
                        }
                    }
                    if (Parameters == null)
                    {
                        Parameters = new List<string>();
                    }
                    Parameters.Add(documentContent.Substring(target, end - target));
                }
            }
        }

        /// <summary>
        /// Finds attribute case-insensitively in the first limit characters, ignoring a match at
        /// offset 0. It returns the text from just after the opening quote to the next quote, so
        /// Name="Sales" gives Sales, and null when either is missing.
        /// </summary>
        private string GetValue(string preamble, string attribute, int limit)
        {
            int target = preamble.IndexOf(attribute, 0, limit, StringComparison.OrdinalIgnoreCase);
            if (target > 0)
            {
                target += attribute.Length + 1;
                int end = preamble.IndexOf('\"', target);
                if (end > 0)
                {
                    return preamble.Substring(target, end - target);
                }
            }
            return null;
        }

        /// <summary>
        /// Objects that are not SolutionItems compare equal. Text is compared with the current
        /// culture, then ImageIndex. Remaining ties fall to the last-write time, formatted once
        /// into AdditionalDescription on each item and kept there; its yyyy-MM-dd HH:mm:ss form
        /// sorts in time order, to the second.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            SolutionItem si = obj as SolutionItem;
            if (si == null)
            {
                return 0;
            }
            if (this.ImageIndex == 0 && si.ImageIndex != 0)
            {
                return -1; // Always put a folder in the first place
            }
            if (this.ImageIndex != 0 && si.ImageIndex == 0)
            {
                return 1;
            }
            // Order by name
            int result = string.Compare(Text, si.Text);
            // Then by type of report
            if (result == 0)
            {
                result = this.ImageIndex - si.ImageIndex;
            }
            // And last by creation date order
            if (result == 0)
            {
                if (this.AdditionalDescription == null)
                {
                    this.AdditionalDescription = string.Format("({0:yyyy-MM-dd HH:mm:ss})", this.CreationDate);
                }
                if (si.AdditionalDescription == null)
                {
                    si.AdditionalDescription = string.Format("({0:yyyy-MM-dd HH:mm:ss})", si.CreationDate);
                }                
                result = string.Compare(AdditionalDescription, si.AdditionalDescription);
            }
            return result;
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
