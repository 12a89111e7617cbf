/*
 * Tests the prefix-to-namespace table, how namespaces are declared on a document's root, how nodes
 * are given the table's prefixes, how integer attributes are read with a default, and how a file
 * is loaded while another handle holds it. AddNamespace can add new entries to the table, as the
 * aul01 case shows, so later lookups in any test see them. Doc and Decl keep the assertions short.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Quaneren.Security.Unlock;
using Xunit;

namespace Quaneren.Tests.Keys
{
    // PskXmlTools.NS is one shared table: every test that changes it stays in this class.
    public class PskXmlToolsTests
    {
        const string KeyDb = "http://quaneren.biz/psk/keydb";
        const string TargetDb = "http://quaneren.biz/psk/targetdb";

        static XmlDocument Doc(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        static string Decl(XmlDocument doc, string prefix)
        {
            // Namespace declarations sit in the reserved xmlns namespace, so this finds
            // xmlns:prefix and returns null when it is not declared.
            var a = doc.DocumentElement.Attributes.GetNamedItem(prefix, "http://www.w3.org/2000/xmlns/");
            return a?.Value;
        }

        [Theory]
        [InlineData("aul", "http://quaneren.biz/aul2")]
        [InlineData("psk", "http://quaneren.biz/psk")]
        [InlineData("kdb", KeyDb)]
        [InlineData("tdb", TargetDb)]
        [InlineData("sk", "http://quaneren.biz/symkey")]
        public void NSHoldsTheKeyPrefixes(string prefix, string ns)
        {
            Assert.Equal(ns, PskXmlTools.LookupNamespace(prefix));
        }

        [Fact]
        public void AddNamespaceDeclaresKnownPrefixOnceAndNumbersATakenOne()
        {
            var doc = Doc("<Key xmlns='" + KeyDb + "'/>");
            PskXmlTools.AddNamespace(doc, "kdb", KeyDb);
            // The count stays 1, the default xmlns attribute, so adding kdb for the root's own
            // default namespace declares nothing more.
            Assert.Equal(1, doc.DocumentElement.Attributes.Count);

            PskXmlTools.AddNamespace(doc, "x", TargetDb);
            PskXmlTools.AddNamespace(doc, "x", TargetDb);
            // The asked-for prefix "x" gives way to the table's prefix tdb for that namespace, and
            // the second identical call adds nothing, so the count is 2.
            Assert.Equal(TargetDb, Decl(doc, "tdb"));
            Assert.Equal(2, doc.DocumentElement.Attributes.Count);

            const string other = "urn:quaneren-tests:aul-taken";
            PskXmlTools.AddNamespace(doc, "aul", other);
            // aul already stands for another namespace in the table, so the new one is numbered
            // aul01, and that pair is added to the shared table.
            Assert.Equal(other, Decl(doc, "aul01"));
            Assert.Equal(other, PskXmlTools.LookupNamespace("aul01"));
        }

        [Fact]
        public void AddNamespacesThenNameifyPrefixesEveryNode()
        {
            var doc = Doc("<Key xmlns='" + KeyDb + "'><t:Target xmlns:t='" + TargetDb + "'/>"
                + "<Item xmlns='urn:quaneren-tests:items'/></Key>");
            PskXmlTools.AddNamespaces(doc.DocumentElement);
            Assert.Equal(TargetDb, Decl(doc, "tdb"));
            // A namespace missing from the table takes its element's local name as its prefix,
            // here Item.
            Assert.Equal("urn:quaneren-tests:items", Decl(doc, "Item"));

            PskXmlTools.Nameify(doc.DocumentElement);
            var root = doc.DocumentElement;
            Assert.Equal("kdb", root.Prefix);
            Assert.Equal("tdb", root.FirstChild.Prefix);
            Assert.Equal("Item", root.LastChild.Prefix);
            // After Nameify each element carries its prefix and the root keeps no declaration
            // attributes.
            Assert.Equal(0, root.Attributes.Count);
            // Reloading the serialized text must give back identical text, so the prefixed output
            // still loads.
            Assert.Equal(doc.OuterXml, Doc(doc.OuterXml).OuterXml);
        }

        [Theory]
        [InlineData("<a/>", 7)]
        [InlineData("<a n=''/>", 7)]
        [InlineData("<a n='42'/>", 42)]
        [InlineData("<a n='99999999999'/>", 7)]
        public void GetNamedOrDefaultAttribute(string xml, int expected)
        {
            Assert.Equal(expected, PskXmlTools.GetNamedOrDefaultAttribute(Doc(xml).DocumentElement, "n", 7));
        }

        [Fact]
        public void GetNamedOrDefaultAttributeOnlyForgivesOverflow()
        {
            Assert.Equal(7, PskXmlTools.GetNamedOrDefaultAttribute(Doc("<a>t</a>").DocumentElement.FirstChild, "n", 7));
            // A text node has no attributes and gets the default, but a value that is not numeric
            // throws instead of defaulting.
            Assert.Throws<FormatException>(() => PskXmlTools.GetNamedOrDefaultAttribute(Doc("<a n='x'/>").DocumentElement, "n", 7));
        }

        [Fact]
        public void SafeLoadReadsTheFile()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "<Targets n='3'/>");
                var doc = new XmlDocument();
                PskXmlTools.SafeLoad(doc, path);
                Assert.Equal("<Targets n=\"3\" />", doc.OuterXml);

                // held open elsewhere: waited for
                var held = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                var again = new XmlDocument();
                using (new Timer(_ => held.Close(), null, 500, Timeout.Infinite))
                    PskXmlTools.SafeLoad(again, path, 5);
                Assert.Equal(doc.OuterXml, again.OuterXml);
                File.Delete(path);
                // A missing file throws FileNotFoundException instead of being waited for.
                Assert.Throws<FileNotFoundException>(() => PskXmlTools.SafeLoad(new XmlDocument(), path, 1));
            }
            finally
            {
                // The file may already be deleted, and File.Delete does not throw for a missing
                // file.
                File.Delete(path);
            }
        }
    }
}
