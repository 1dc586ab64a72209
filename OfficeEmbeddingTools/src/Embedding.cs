using System;
using System.IO;
using System.IO.Packaging;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Policy;
using System.IO.IsolatedStorage;
using System.Threading;
namespace OfficeEmbeddingTools
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM callers reach the
    /// methods through the interfaces the class implements.
    /// </summary>
    [Guid("AC97D8D6-E02F-4604-BA30-C916335B4983")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Embedding : IEmbedding
    {
        /// <summary>
        /// Tries to open a domain-scoped user isolated store; if that throws
        /// IsolatedStorageException, adds the assembly's location as Url evidence and MyComputer as
        /// Zone evidence to the current AppDomain's evidence, then writes that evidence into the
        /// domain's non-public _SecurityIdentity field by reflection.
        /// </summary>
        public void VerifySecurityEvidenceForIsolatedStorage(Assembly assembly)
        {
            bool accessPermissionIsolatedStorageFile = true;
            System.Security.Policy.Evidence securityEvidence = Thread.GetDomain().Evidence;
            try
            {
                // The store is opened only to test access and is disposed at once; nothing is
                // written to it.
                using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                {
                }
            }
            catch (IsolatedStorageException)
            {
                accessPermissionIsolatedStorageFile = false;
            }
            if (!accessPermissionIsolatedStorageFile)
            {
                securityEvidence.AddHostEvidence(new System.Security.Policy.Url(assembly.Location));
                securityEvidence.AddHostEvidence(new System.Security.Policy.Zone(System.Security.SecurityZone.MyComputer));
                AppDomain currentDomain = Thread.GetDomain();
                currentDomain.GetType().GetField("_SecurityIdentity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(currentDomain, securityEvidence);
            }
        }

        /// <summary>
        /// usedVTFxs holds the rIds still referenced, compared exactly and case-sensitively through
        /// List.IndexOf. If the index part is absent, the package is only flushed and closed.
        /// </summary>
        public void RemoveUnusedFiles(string packagePath, string partPath, List<string> usedVTFxs)
        {
            Package package = Package.Open(packagePath, FileMode.Open, FileAccess.ReadWrite);
            Uri partUri = PackUriHelper.CreatePartUri(new Uri(partPath + "/vtfxReferenceIds.xml", UriKind.Relative));
            if (package.PartExists(partUri))
            {
                Stream stream = package.GetPart(partUri).GetStream();
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(stream);
                XmlNode node = doc.DocumentElement.FirstChild;
                while (node != null)
                {
                    XmlNode nodeToDel = node;
                    // The next sibling is read before removal, because RemoveChild detaches the
                    // node and its NextSibling then becomes null, which would end the loop after
                    // the first deletion.
                    node = node.NextSibling;
                    string id = nodeToDel.Attributes["rId"].Value;
                    if (usedVTFxs.IndexOf(id) == -1)
                    {
                        doc.DocumentElement.RemoveChild(nodeToDel);
                        // Relationships are looked up at package level, matching how EmbedFile
                        // creates them, and are fetched again for each removed entry since earlier
                        // deletions change the set.
                        PackageRelationshipCollection relationships = package.GetRelationshipsByType("http://vtfxRelationship");
                        for (int i = 0; i < relationships.Count(); i++)
                        {
                            PackageRelationship relationship = relationships.ElementAt(i);
                            string uri = relationship.TargetUri.OriginalString;
                            // The target's file stem is compared with the rId: for a target ending
                            // in /abc.bin, the text after the last slash is abc.bin and the text
                            // before its first dot is abc. EmbedFile writes partFileFirstname both
                            // as that stem and as the rId, which is what makes this match.
                            String binaryFilename = uri.Substring(uri.LastIndexOf("/") + 1);
                            binaryFilename = binaryFilename.Substring(0, binaryFilename.IndexOf("."));
                            if (binaryFilename == id)
                            {
                                // Relationship targets are relative to their source, so the URI is
                                // resolved before the part is deleted; the relationship goes too
                                // and the loop stops at the first match.
                                Uri targetPartUri = PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri);
                                package.DeletePart(targetPartUri);
                                package.DeleteRelationship(relationship.Id);
                                break;
                            }
                        }
                    }
                }
                // The stream is truncated first because the pruned index can be shorter than the
                // old one. Without truncation, trailing bytes of the old XML would remain after
                // the new content. Truncation can leave the position at the old end, so the
                // stream is set back to its start before saving.
                stream.SetLength(0);
                stream.Seek(0, SeekOrigin.Begin);
                doc.Save(stream);
            }
            package.Flush();
            package.Close();
        }

        /// <summary>
        /// partFileFirstname becomes both the file stem and the index rId, and partFileLastName the
        /// extension, so partPath /word/vtfxFiles with abc and bin gives the part
        /// /word/vtfxFiles/abc.bin. An existing part at that URI is deleted and replaced.
        /// </summary>
        public void EmbedFile(string packagePath, string partPath, string partFileFirstname, string partFileLastName, string sourceFilePath)
        {
            Package package = Package.Open(packagePath, FileMode.Open, FileAccess.ReadWrite);
            Uri partUri = PackUriHelper.CreatePartUri(new Uri(partPath + "/" + partFileFirstname + "." + partFileLastName, UriKind.Relative));
            if (package.PartExists(partUri))
            {
                package.DeletePart(partUri);
            }
            PackagePart packagePart = package.CreatePart(partUri, "application/octet-stream");
            Stream dest = packagePart.GetStream();
            // The source is copied in 4096-byte chunks until Read returns 0, so the file is never
            // loaded whole.
            byte[] buffer = new byte[4096];
            using (FileStream fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
            {
                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dest.Write(buffer, 0, bytesRead);
                }
            }
            package.CreateRelationship(packagePart.Uri, TargetMode.Internal, "http://vtfxRelationship");
            string xmlString = null;
            Uri referencePartUri = PackUriHelper.CreatePartUri(new Uri(partPath + "/vtfxReferenceIds.xml", UriKind.Relative));
            PackagePart referencePackagePart = null;
            if (package.PartExists(referencePartUri))
            {
                referencePackagePart = package.GetPart(referencePartUri);
                Stream referenceStream = referencePackagePart.GetStream();
                XmlDocument referenceDoc = new XmlDocument();
                referenceDoc.XmlResolver = null;
                referenceDoc.Load(referenceStream);
                XmlNode parentNode = referenceDoc.DocumentElement;
                XmlNode node = referenceDoc.CreateNode(XmlNodeType.Element, "vtfxPath", "http://vendor.example");
                XmlAttribute referenceAttribute = referenceDoc.CreateAttribute("rId");
                referenceAttribute.Value = partFileFirstname;
                node.Attributes.Append(referenceAttribute);
                XmlAttribute filenameAttribute = referenceDoc.CreateAttribute("originalPath");
                filenameAttribute.Value = sourceFilePath;
                node.Attributes.Append(filenameAttribute);
                parentNode.AppendChild(node);
                // The stream is rewound after Load so Save writes from the start of the part.
                referenceStream.Seek(0, SeekOrigin.Begin);
                referenceDoc.Save(referenceStream);
            }
            else
            {
                // A new index starts as an empty vtfxReferencedFiles root; its own package-level
                // relationship of the same type is added only here, when the index is created.
                referencePackagePart = package.CreatePart(referencePartUri, "application/octet-stream");
                Stream referencePackageStream = referencePackagePart.GetStream();
                xmlString = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>\n<vtfxReferencedFiles xmlns=\"http://vendor.example\">\n</vtfxReferencedFiles>";
                XmlDocument referencePackageDoc = new XmlDocument();
                referencePackageDoc.LoadXml(xmlString);
                XmlNode parentNode = referencePackageDoc.DocumentElement;
                XmlNode referencePackageNode = referencePackageDoc.CreateNode(XmlNodeType.Element, "vtfxPath", "http://vendor.example");
                XmlAttribute referenceIdAttribute = referencePackageDoc.CreateAttribute("rId");
                referenceIdAttribute.Value = partFileFirstname;
                referencePackageNode.Attributes.Append(referenceIdAttribute);
                XmlAttribute referenceFilenameAttribute = referencePackageDoc.CreateAttribute("originalPath");
                referenceFilenameAttribute.Value = sourceFilePath;
                referencePackageNode.Attributes.Append(referenceFilenameAttribute);
                parentNode.AppendChild(referencePackageNode);
                referencePackageDoc.Save(referencePackageStream);
                package.CreateRelationship(referencePackagePart.Uri, TargetMode.Internal, "http://vtfxRelationship");

            }
            package.Flush();
            package.Close();
        }

        /// <summary>
        /// Traces the name of each part under the embeddings or vtfxFiles folder of the document's
        /// main directory, with the folder prefix stripped.
        /// </summary>
        public void LogEmbeddedFiles(string documentFilepath)
        {
            Package package = Package.Open(documentFilepath, FileMode.Open, FileAccess.ReadWrite);
            FileInfo fi = new FileInfo(documentFilepath);
            string embeddingsFolderPath;
            string vtfxFolderPath;
            // The extension is lowercased so .DOCX matches; any extension that is not a listed
            // Word or Excel one falls through to the PowerPoint folders.
            string extension = fi.Extension.ToLower();
            if (extension == ".docx" || extension == ".dotx" || extension == ".docm" || extension == ".dotm")
            {
                embeddingsFolderPath = "/word/embeddings/";
                vtfxFolderPath = "/word/vtfxFiles/";
            }
            else if (extension == ".xlsx" || extension == ".xlsm" || extension == ".xltx" || extension == ".xltm")
            {
                embeddingsFolderPath = "/excel/embeddings/";
                vtfxFolderPath = "/excel/vtfxFiles/";
            }
            else
            {
                embeddingsFolderPath = "/ppt/embeddings/";
                vtfxFolderPath = "/ppt/vtfxFiles/";
            }
            foreach (PackagePart part in package.GetParts())
            {                
                if (part.Uri.ToString().StartsWith(embeddingsFolderPath))
                {
                    // For example, /word/embeddings/oleObject1.bin is traced as oleObject1.bin.
                    System.Diagnostics.Trace.WriteLine(part.Uri.ToString().Remove(0, embeddingsFolderPath.Length));
                }
                else if (part.Uri.ToString().StartsWith(vtfxFolderPath))
                {
                    System.Diagnostics.Trace.WriteLine(part.Uri.ToString().Remove(0, vtfxFolderPath.Length));
                }
            }
            package.Close();
        }
    }
}
