/*
 * Checks that Lock loads the file into a document and holds it, that SaveAndRelease writes the
 * changed document back and lets go, that Lock waits for a file opened elsewhere, and that
 * SaveAndRelease without a Lock throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Quaneren.Security.Unlock;
using Xunit;

namespace Quaneren.Tests.Keys
{
    public class XmlFileLockTests
    {
        [Fact]
        public void LockThenSaveAndReleaseWritesTheDocumentBack()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "<Targets><Target id='1'/><Target id='2'/></Targets>");
                var fl = new XmlFileLock(path);
                var doc = new XmlDocument();
                fl.Lock(doc);
                // Only the second Target is removed, so the saved file must hold just the first
                // one.
                doc.DocumentElement.RemoveChild(doc.DocumentElement.LastChild);
                fl.SaveAndRelease(doc);

                var back = new XmlDocument();
                back.Load(path);
                Assert.Equal(doc.DocumentElement.OuterXml, back.DocumentElement.OuterXml);
                // Appending to the file succeeds only once the lock's handle no longer blocks
                // writing.
                File.AppendAllText(path, "<!-- released -->");
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LockWaitsForAFileHeldOpenElsewhere()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "<Targets/>");
                var held = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using (new Timer(_ => held.Close(), null, 500, Timeout.Infinite))
                {
                    var fl = new XmlFileLock(path);
                    var doc = new XmlDocument();
                    // The timer frees the file after 500 ms, so Lock has to keep trying for at
                    // least that long when given 5.
                    fl.Lock(doc, 5);
                    fl.Release();
                    Assert.Equal("<Targets />", doc.OuterXml);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SaveAndReleaseWithoutLockThrows()
        {
            // xUnit's Throws matches the exact type, so this requires a plain Exception and not a
            // subclass.
            var e = Assert.Throws<Exception>(() => new XmlFileLock("none.xml").SaveAndRelease(new XmlDocument()));
            Assert.Equal("No File Locked!", e.Message);
        }
    }
}
