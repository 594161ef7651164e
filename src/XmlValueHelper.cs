/*
 * Turns a settings entry's values to and from XML. An RSA key is written as its own key XML inside
 * a named wrapper element, and byte arrays are read from base64 element text. WriteKey's output is
 * the form ReadKey reads back.
 */
using System;
using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Reads and writes the XML values of a settings entry: its RSA key and base64 byte arrays.
/// </summary>
internal static class XmlValueHelper
{
    public static RSACryptoServiceProvider CreateKeyProvider() => new RSACryptoServiceProvider();

    public static void ReadKey(RSACryptoServiceProvider keyProvider, XmlReader reader, string elementName)
    {
        reader.ReadStartElement(elementName);
        // ReadOuterXml consumes the whole key element, so ReadEndElement then meets the wrapper's
        // end tag.
        keyProvider.FromXmlString(reader.ReadOuterXml());
        reader.ReadEndElement();
    }

    public static byte[] ReadBytes(XmlReader reader, string elementName) =>
        Convert.FromBase64String(reader.ReadElementContentAsString(elementName, ""));

    public static void WriteKey(RSACryptoServiceProvider keyProvider, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        writer.WriteStartElement(elementName);
        // The key XML is written raw, not escaped, so it stays a child element that ReadKey can
        // parse.
        writer.WriteRaw(keyProvider.ToXmlString(includePrivateParameters));
        writer.WriteEndElement();
    }
}
