/*
 * Builds an XML-DSig enveloped signature in steps for a signer that only signs hashes: the SHA-256
 * digest of the document (or of one element) after exclusive canonicalization, the Signature node
 * with SignedInfo, key value and certificate, the SHA-256 hash of the canonical SignedInfo that the
 * outside signer signs, and finally the signature value written into the node.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace MiriVo.Pki
{
    /// <summary>
    /// The steps run in order. Digest the content, build the node, insert it, hash SignedInfo, have
    /// the outside signer sign that hash, then write the value back.
    /// </summary>
    internal static class DsigSignature
    {
        private const string DsigNs = SignedXml.XmlDsigNamespaceUrl;

        /// <summary>
        /// Only the document element is canonicalized, so comments or processing instructions
        /// outside it do not count. Call this before AddSignatureNode so the digest matches what
        /// the enveloped-signature transform leaves.
        /// </summary>
        public static byte[] GetC14NDigest(XmlDocument doc) => Digest(doc.DocumentElement);

        public static byte[] GetC14NDigest(XmlElement element) => Digest(element);

        /// <summary>
        /// Every argument is pasted into the markup as is. keyValueXml must be well-formed child
        /// XML for KeyValue, and the other values must already be valid element or attribute text,
        /// or LoadXml throws.
        /// </summary>
        public static XmlNode CreateSignature(string digestValue, string signatureValue, string certBase64, string keyValueXml, string signatureId, string referenceId)
        {
            // For example, "doc1" becomes "#doc1", "#doc1" stays as it is, and null or empty gives
            // URI="", meaning the whole document.
            var uri = string.IsNullOrEmpty(referenceId) ? "" : (referenceId.StartsWith("#") ? referenceId : "#" + referenceId);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(
                "<Signature xmlns=\"" + DsigNs + "\" Id=\"" + signatureId + "\"><SignedInfo>" +
                "<CanonicalizationMethod Algorithm=\"" + SignedXml.XmlDsigExcC14NTransformUrl + "\"/>" +
                "<SignatureMethod Algorithm=\"" + SignedXml.XmlDsigRSASHA256Url + "\"/>" +
                "<Reference URI=\"" + uri + "\"><Transforms>" +
                "<Transform Algorithm=\"" + SignedXml.XmlDsigEnvelopedSignatureTransformUrl + "\"/>" +
                "<Transform Algorithm=\"" + SignedXml.XmlDsigExcC14NTransformUrl + "\"/></Transforms>" +
                "<DigestMethod Algorithm=\"" + SignedXml.XmlDsigSHA256Url + "\"/>" +
                "<DigestValue>" + digestValue + "</DigestValue></Reference></SignedInfo>" +
                "<SignatureValue>" + signatureValue + "</SignatureValue>" +
                "<KeyInfo><KeyValue>" + keyValueXml + "</KeyValue>" +
                "<X509Data><X509Certificate>" + certBase64 + "</X509Certificate></X509Data></KeyInfo></Signature>");
            // The node belongs to a separate scratch document. AddSignatureNode imports it into
            // the target.
            return doc.DocumentElement;
        }

        public static void AddSignatureNode(XmlDocument doc, XmlNode signature, string parentNode)
        {
            // The node goes under the first element with that tag name. An empty name, or a name
            // that matches nothing, falls back to the document element.
            XmlNode parent = string.IsNullOrEmpty(parentNode) ? null : doc.GetElementsByTagName(parentNode)[0];
            (parent ?? doc.DocumentElement).AppendChild(doc.ImportNode(signature, true));
        }

        /// <summary>
        /// This hashes the first DSig SignedInfo anywhere in doc, so call it after
        /// AddSignatureNode. If doc already holds an earlier signature, that one is picked.
        /// </summary>
        public static byte[] GetHash(XmlDocument doc, XmlNode signature)
        {
            var signedInfo = (XmlElement)doc.GetElementsByTagName("SignedInfo", DsigNs)[0];
            return Digest(signedInfo);
        }

        public static void AddSignatureValue(XmlElement root, string signatureValueBase64)
        {
            // Only the first SignatureValue under root is filled. It must run after signing, and
            // it leaves the digest and SignedInfo untouched.
            root.GetElementsByTagName("SignatureValue", DsigNs)[0].InnerText = signatureValueBase64;
        }

        /// <summary>
        /// The element is copied into a fresh document so exclusive canonicalization (without
        /// comments) sees only this subtree. The SHA-256 of the canonical bytes is returned.
        /// </summary>
        private static byte[] Digest(XmlElement element)
        {
            var copy = new XmlDocument { PreserveWhitespace = true };
            copy.AppendChild(copy.ImportNode(element, true));
            var transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(copy);
            using var stream = (Stream)transform.GetOutput(typeof(Stream));
            return SHA256.HashData(stream);
        }
    }
}
