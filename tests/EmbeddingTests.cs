using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using OfficeEmbeddingTools;
using Xunit;

namespace Tests
{
    public class EmbeddingTests : IDisposable
    {
        private readonly string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly Embedding embedding = new Embedding();

        public void Dispose()
        {
            Directory.Delete(tempDir, true);
        }

        private string NewPackage(string fileName)
        {
            string path = Path.Combine(tempDir, fileName);
            Package.Open(path, FileMode.Create).Close();
            return path;
        }

        private string NewSourceFile(string name, string content)
        {
            string path = Path.Combine(tempDir, name);
            File.WriteAllText(path, content);
            return path;
        }

        private static string ReadPart(string packagePath, string partName)
        {
            using (Package package = Package.Open(packagePath, FileMode.Open, FileAccess.Read))
            {
                Uri uri = new Uri(partName, UriKind.Relative);
                if (!package.PartExists(uri))
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(package.GetPart(uri).GetStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static List<string> IndexIds(string packagePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ReadPart(packagePath, "/word/vtfxFiles/vtfxReferenceIds.xml"));
            return doc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(node => node.Attributes["rId"].Value).ToList();
        }

        [Fact]
        public void EmbedFileStoresIndexesAndReplaces()
        {
            string document = NewPackage("doc.docx");
            string first = NewSourceFile("a.txt", "one");
            embedding.EmbedFile(document, "/word/vtfxFiles", "abc", "vtfx", first);
            embedding.EmbedFile(document, "/word/vtfxFiles", "def", "vtfx", NewSourceFile("b.txt", "two"));
            embedding.EmbedFile(document, "/word/vtfxFiles", "abc", "vtfx", NewSourceFile("c.txt", "three"));

            Assert.Equal("three", ReadPart(document, "/word/vtfxFiles/abc.vtfx"));
            Assert.Equal("two", ReadPart(document, "/word/vtfxFiles/def.vtfx"));
            Assert.Equal(new[] { "abc", "def" }, IndexIds(document).Take(2));
            Assert.Contains("originalPath=\"" + first + "\"", ReadPart(document, "/word/vtfxFiles/vtfxReferenceIds.xml"));
        }

        [Fact]
        public void RemoveUnusedFilesDeletesUnkeptAndKeepsIndexUsable()
        {
            string document = NewPackage("doc.docx");
            embedding.EmbedFile(document, "/word/vtfxFiles", "abc", "vtfx", NewSourceFile("a.txt", "one"));
            embedding.EmbedFile(document, "/word/vtfxFiles", "def", "vtfx", NewSourceFile("b.txt", "two"));

            embedding.RemoveUnusedFiles(document, "/word/vtfxFiles", new List<string> { "abc" });

            Assert.Equal("one", ReadPart(document, "/word/vtfxFiles/abc.vtfx"));
            Assert.Null(ReadPart(document, "/word/vtfxFiles/def.vtfx"));
            Assert.Equal(new[] { "abc" }, IndexIds(document));
            embedding.EmbedFile(document, "/word/vtfxFiles", "ghi", "vtfx", NewSourceFile("c.txt", "three"));
            Assert.Equal(new[] { "abc", "ghi" }, IndexIds(document));
        }

        [Fact]
        public void RemoveUnusedFilesWithoutIndexLeavesParts()
        {
            string document = NewPackage("doc.docx");
            embedding.EmbedFile(document, "/word/vtfxFiles", "abc", "vtfx", NewSourceFile("a.txt", "one"));

            embedding.RemoveUnusedFiles(document, "/word/other", new List<string>());

            Assert.Equal("one", ReadPart(document, "/word/vtfxFiles/abc.vtfx"));
            Assert.Equal(new[] { "abc" }, IndexIds(document));
        }

        [Theory]
        [InlineData(".docx", "word")]
        [InlineData(".xlsx", "excel")]
        [InlineData(".pptx", "ppt")]
        public void LogEmbeddedFilesTracesTheExtensionsFolders(string extension, string folder)
        {
            string document = NewPackage("doc" + extension);
            using (Package package = Package.Open(document, FileMode.Open, FileAccess.ReadWrite))
            {
                foreach (string name in new[] { "word", "excel", "ppt" })
                {
                    package.CreatePart(new Uri("/" + name + "/embeddings/" + name + ".bin", UriKind.Relative), "application/octet-stream");
                    package.CreatePart(new Uri("/" + name + "/vtfxFiles/" + name + ".vtfx", UriKind.Relative), "application/octet-stream");
                }
            }
            StringWriter traced = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);
            try
            {
                embedding.LogEmbeddedFiles(document);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            listener.Flush();

            string[] lines = traced.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { folder + ".bin", folder + ".vtfx" }, lines.OrderBy(line => line));
        }
    }
}
