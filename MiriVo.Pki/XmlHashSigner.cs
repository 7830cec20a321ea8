/*
 * Prepares an XML document for signing by an outside signer in three calls that share one
 * instance's state. Init loads the input bytes through a temporary file, and fails on input that is
 * not well-formed XML. GetDataToSign digests the
 * whole document or one referenced element, inserts a signature node, and returns a second hash as
 * Base64. CheckHashSignature tests the returned signature against that hash, and SignExternal
 * reloads and deletes the temporary file and embeds the signature value. XadesSignedXml extends reference
 * lookup to a second document.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace MiriVo.Pki
{
    internal class XmlHashSigner
    {
        string _referenceId = "";
        string _parentNode = "";
        /// <summary>
        /// Holds the document between calls: Init writes the raw input here, GetDataToSign
        /// overwrites it with the signature node added, and SignExternal reads it back.
        /// </summary>
        string _tempFile;
        X509Certificate2 cert;
        XmlDocument _doc;
        byte[] _unsignData;
        /// <summary>
        /// Stays null until GetDataToSign runs, so CheckHashSignature depends on that call coming
        /// first.
        /// </summary>
        byte[] _secondHash;
        string _signerCert;

        public void Init(byte[] _unsignData, X509Certificate2 cert)
        {
            this._unsignData = _unsignData;
            this.cert = cert;
            _signerCert = Convert.ToBase64String(this.cert.RawData);
            _doc = new XmlDocument();
            _doc.XmlResolver = null;
            try
            {
                // The input bytes are parsed from a temporary copy rather than directly, and the
                // same path is reused by later calls.
                _tempFile = (Path.GetTempPath() + "\\" + Guid.NewGuid().ToString() + ".tmp");
                File.WriteAllBytes(_tempFile, _unsignData);
                _doc.Load(_tempFile);
            }
            catch (Exception ex)
            {
                // Unreadable XML or a failed write ends the session here instead of leaving an
                // empty document to hash and sign.
                try { File.Delete(_tempFile); } catch { }
                throw;
            }
        }

        public bool CheckHashSignature(string signedHashBase64)
        {
            try
            {
                byte[] signature = Convert.FromBase64String(signedHashBase64);
                // Checks an RSA PKCS#1 v1.5 signature over the stored SHA-256 hash; malformed
                // Base64, a certificate without an RSA key, or a mismatch all end in false.
                return this.cert.GetRSAPublicKey()!.VerifyHash(_secondHash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public void setReferenceId(string id)
        {
            _referenceId = id;
        }

        public string GetDataToSign()
        {
            XmlNode xmlNode = null;
            byte[] hash = null;

            // With no reference id the digest covers the whole document; otherwise it covers the
            // element whose lowercase id attribute matches.
            if (String.IsNullOrEmpty(_referenceId))
                hash = DsigSignature.GetC14NDigest(_doc);
            else
            {
                string id = _referenceId;
                if (_referenceId[0] == '#')
                {
                    id = _referenceId.Substring(1);
                }

                var xpathStr = string.Format("//*[@id='{0}']", id);
                var refNode = _doc.SelectSingleNode(xpathStr);
                hash = DsigSignature.GetC14NDigest((XmlElement)refNode);
            }
            string refValue = Convert.ToBase64String(hash);

            // ToXmlString(false) exports only the public key parameters.
            string signMethod = cert.PublicKey.Key.ToXmlString(false);

            xmlNode = DsigSignature.CreateSignature(refValue, "", _signerCert, signMethod, "sigid", _referenceId);
            DsigSignature.AddSignatureNode(_doc, xmlNode, _parentNode);

            // This hash, taken over the document with its new signature node, is what the outside
            // signer signs and what CheckHashSignature later verifies.
            byte[] unSignedData = DsigSignature.GetHash(_doc, xmlNode);
            var hashStr = Convert.ToBase64String(unSignedData);

            _secondHash = unSignedData;
            // The file is written as UTF-8 without a byte order mark, so SignExternal reloads
            // exactly the document that was hashed.
            using (var writer = new XmlTextWriter(_tempFile, new UTF8Encoding(false)))
            {
                _doc.WriteTo(writer);
                writer.Close();
            }
            return hashStr;
        }

        public byte[] SignExternal(string signedHashBase64) {
            XmlDocument unSignDoc = new XmlDocument();
            unSignDoc.XmlResolver = null;
            using (XmlTextReader reader = new XmlTextReader(_tempFile))
            {
                reader.XmlResolver = null;
                unSignDoc.Load(reader);
            }
            // The temporary copy is no longer needed once it is reloaded.
            File.Delete(_tempFile);
            // The signature value is attached under the root of the reloaded document, and the
            // result is returned as UTF-8 bytes.
            DsigSignature.AddSignatureValue(unSignDoc.DocumentElement, signedHashBase64);
            return Encoding.UTF8.GetBytes(unSignDoc.OuterXml);
        }
    }

    static class XmlExtensions
    {
        /// <summary>
        /// Convert original string to byte array (UTF-8) to
        /// be used for signature with XML DSig.
        /// </summary>
        /// <param name="str">String to convert to byte array</param>
        /// <returns>Byte array to be written into DSig XML</returns>
        public static byte[] ToByteArray(this string str)
        {
            UTF8Encoding utf8Encoding = new UTF8Encoding(false);
            return utf8Encoding.GetBytes(str);
        }
    }

    internal sealed class XadesSignedXml : SignedXml
    {
        private readonly XmlDocument _xadesDoc;

        public XadesSignedXml(XmlDocument document, XmlDocument xadesDoc) : base(document)
        {
            _xadesDoc = xadesDoc;
        }

        /// <summary>
        /// The base lookup is tried first; only when it fails does the search move to the second
        /// document, returning its first element whose "Id" attribute, with that exact casing,
        /// equals the value.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            var elem = base.GetIdElement(document, idValue);
            if (elem != null || _xadesDoc == null) return elem;

            foreach (var obj in _xadesDoc.GetElementsByTagName("*"))
            {
                if (obj is XmlElement found && found.GetAttribute("Id") == idValue)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
