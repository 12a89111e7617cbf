/*
 * Checks that an AsymKey decrypts what it encrypted once its own header is set back, and refuses
 * headers that are not base64 or that belong to another key. It also checks that every XML form of
 * the key carries the header, and that a SymKey's header text loads back after raw RSA output has
 * padded it. Run pushes bytes through an encryptor or decryptor and returns the whole output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Quaneren.PatternSmith2005v76;
using Xunit;

namespace Quaneren.Tests.Keys
{
    public class AsymKeyTests
    {
        const string AsymNs = "http://quaneren.biz/asymkey";

        static byte[] Run(ICryptoTransform t, byte[] data)
        {
            var ms = new MemoryStream();
            // Disposing the CryptoStream flushes the final padded block into ms, so ms is read
            // only after the using ends.
            using (var cs = new CryptoStream(ms, t, CryptoStreamMode.Write))
                cs.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        [Fact]
        public void HeaderSetBackOnTheKeyDecryptsWhatItEncrypted()
        {
            var key = new AsymKey();
            string header = key.EncryptionHeader;
            byte[] plain = Encoding.UTF8.GetBytes("front panel, size 38");
            byte[] cipher = Run(key.Encryptor, plain);
            Assert.NotEqual(plain, cipher);

            // Setting back the header this key produced must give a Decryptor that undoes the
            // Encryptor, and the getter must then return the same string.
            key.EncryptionHeader = header;
            Assert.Equal(plain, Run(key.Decryptor, cipher));
            Assert.Equal(header, key.EncryptionHeader);
        }

        [Fact]
        public void HeaderNotBase64OrNotThisKeysThrows()
        {
            var key = new AsymKey();
            Assert.Throws<FormatException>(() => key.EncryptionHeader = "not base64!");
            string other = new AsymKey().EncryptionHeader;
            // A header from another key is valid base64, so it fails with CryptographicException
            // instead of FormatException.
            Assert.Throws<CryptographicException>(() => key.EncryptionHeader = other);
        }

        [Fact]
        public void SaveOuterXmlAndInnerXmlHoldTheHeader()
        {
            var key = new AsymKey();
            string inner = key.InnerXml;
            var doc = new XmlDocument();
            doc.LoadXml(inner);
            Assert.Equal("AsymKey", doc.DocumentElement.LocalName);
            Assert.Equal(AsymNs, doc.DocumentElement.NamespaceURI);
            Assert.Equal(key.EncryptionHeader, doc.DocumentElement["EncryptionHeader", AsymNs].InnerText);
            Assert.StartsWith("<?xml", key.OuterXml);

            var sw = new StringWriter();
            key.Save(sw);
            var ms = new MemoryStream();
            key.Save(ms);
            var sb = new StringBuilder();
            using (var xw = XmlWriter.Create(sb))
                key.Save(xw);
            // The text, stream, XmlWriter and OuterXml forms must all load to the same root as
            // InnerXml. TrimStart drops a UTF-8 byte order mark that the stream form may begin
            // with.
            foreach (string saved in new[] { sw.ToString(), Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF'), sb.ToString(), key.OuterXml })
            {
                doc.LoadXml(saved);
                Assert.Equal(inner, doc.DocumentElement.OuterXml);
            }
        }

        [Fact]
        public void OneTimeKeyFitsTheModulusAndLoadsBackFromRawRsaOutput()
        {
            var sk = new SymKey();
            string text = sk.InnerXmlWithHeader;
            // The header text has to stay under 128 bytes to fit the modulus. The text is passed
            // as the message so a failure shows it.
            Assert.True(Encoding.UTF8.GetByteCount(text) < 128, text);

            // raw RSA decryption gives the value back left-padded with zero bytes
            var back = AbstKey.LoadWithHeader("\0\0" + text) as SymKey;
            Assert.NotNull(back);
            Assert.Equal(sk.Key, back.Key);
            Assert.Equal(sk.IV, back.IV);
            // A type name that no key has, before the newline, is refused with
            // CryptographicException.
            Assert.Throws<CryptographicException>(() => AbstKey.LoadWithHeader("NoSuchKey\n<x/>"));
        }
    }
}
