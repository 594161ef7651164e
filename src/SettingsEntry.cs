/*
 * Holds one settings entry (name, description, priority, flags, an RSA key provider and two cached
 * byte arrays) and moves it to and from XML. Changing the description or priority clears the
 * cached data and checksum, and the Data and Checksum getters call LazyLoader.Load(this) to refill
 * them on demand. LoadFromXml and ReadXml set fields directly, skipping the setters' checks. ToXml
 * and WriteXml read through the properties, so writing can trigger that lazy load.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class SettingsEntry
{
    private string name;
    private string description;
    private int priority;
    private bool isEnabled;
    private ContentKind kind;
    private bool isActive;
    /// <summary>
    /// Replaced whenever Description changes. A null data or checksum marks the cache as empty, so
    /// the getters below fill it.
    /// </summary>
    private RSACryptoServiceProvider keyProvider;
    private byte[] data;
    private byte[] checksum;

    /// <summary>
    /// Priority starts at the same constant the Priority setter uses as its lower bound, so a new
    /// entry begins at the lowest allowed priority.
    /// </summary>
    public SettingsEntry()
    {
        priority = NumericConstants.Get(7);
        isActive = NumericConstants.Get(2) != 0;
        keyProvider = XmlValueHelper.CreateKeyProvider();
    }

    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    public string Description
    {
        get { return description; }
        set
        {
            // Only a real change resets state. Assigning the current value keeps the key provider
            // and the cached bytes.
            if (value != description)
            {
                description = value;
                keyProvider = XmlValueHelper.CreateKeyProvider();
                data = null;
                checksum = null;
            }
        }
    }

    public int Priority
    {
        get { return priority; }
        set
        {
            // The bounds are inclusive. The exception is thrown before any field changes, so a
            // rejected value leaves the entry as it was.
            if (value < NumericConstants.Get(7) || value > NumericConstants.Get(8))
            {
                throw new ArgumentOutOfRangeException(StringResources.Get(24312), StringResources.Get(24300));
            }

            // An equal value keeps the cached data and checksum.
            if (value != priority)
            {
                checksum = null;
                data = null;
                priority = value;
            }
        }
    }

    public ContentKind Kind
    {
        get { return kind; }
        set { kind = value; }
    }

    public bool IsEnabled
    {
        get { return isEnabled; }
        set { isEnabled = value; }
    }

    public bool IsActive
    {
        get { return isActive; }
        set { isActive = value; }
    }

    public int StatusCode
    {
        get
        {
            // The result is one of two constants, chosen only by isActive.
            if (!isActive)
            {
                return NumericConstants.Get(9);
            }

            return NumericConstants.Get(10);
        }
    }

    internal RSACryptoServiceProvider KeyProvider
    {
        get { return keyProvider; }
    }

    internal byte[] Data
    {
        get
        {
            // The getter fills the cache through LazyLoader. If the load leaves the field null,
            // null is returned.
            if (data == null)
            {
                LazyLoader.Load(this);
            }

            return data;
        }
        set { data = value; }
    }

    internal byte[] Checksum
    {
        get
        {
            if (checksum == null)
            {
                LazyLoader.Load(this);
            }

            return checksum;
        }
        set { checksum = value; }
    }

    public virtual void LoadFromXml(string xml)
    {
        // The reader parses the string as XML text, not as a file path. Prohibiting DTDs makes any
        // document that declares one throw during reading.
        XmlTextReader reader = new XmlTextReader(xml, (XmlNodeType)NumericConstants.Get(2), null);
        reader.DtdProcessing = DtdProcessing.Prohibit;
        ReadXml(reader);
        reader.Close();
    }

    public virtual string ToXml(bool includeDescription)
    {
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
        // Closing the writer first flushes its buffered output into the StringWriter before the
        // text is taken.
        WriteXml(xmlWriter, includeDescription);
        xmlWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // The wrapper element is consumed whatever its name. The loop then reads child elements in
        // any order until the end tag. Values go straight into fields, so the priority range check
        // and the cache clearing are skipped. Malformed numbers, booleans or enum names throw from
        // their Parse calls.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string elementName = reader.Name;

            if (elementName == StringResources.Get(24183))
            {
                name = reader.ReadElementString();
            }
            else if (elementName == StringResources.Get(24083))
            {
                description = reader.ReadElementString();
            }
            else if (elementName == StringResources.Get(24187))
            {
                // The key is loaded into the existing provider instance rather than a new one.
                XmlValueHelper.ReadKey(keyProvider, reader, StringResources.Get(24187));
            }
            else if (elementName == StringResources.Get(24067))
            {
                data = XmlValueHelper.ReadBytes(reader, StringResources.Get(24067));
            }
            else if (elementName == StringResources.Get(24115))
            {
                checksum = XmlValueHelper.ReadBytes(reader, StringResources.Get(24115));
            }
            else if (elementName == StringResources.Get(24175))
            {
                priority = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (elementName == StringResources.Get(24098))
            {
                isEnabled = bool.Parse(reader.ReadElementString());
            }
            else if (elementName == StringResources.Get(24542))
            {
                kind = (ContentKind)Enum.Parse(typeof(ContentKind), reader.ReadElementString());
            }
            else if (elementName == StringResources.Get(24513))
            {
                isActive = bool.Parse(reader.ReadElementString());
            }
            else
            {
                // Any unrecognised child element aborts the whole read.
                throw new InvalidOperationException(string.Format(StringResources.Get(24563), reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool includeDescription)
    {
        writer.WriteStartElement(StringResources.Get(24491));
        writer.WriteElementString(StringResources.Get(24421), Name);
        if (includeDescription)
        {
            writer.WriteElementString(StringResources.Get(24425), Description);
        }

        // Data and Checksum go through their properties, so a cleared cache is reloaded here
        // before Base64 encoding.
        XmlValueHelper.WriteKey(KeyProvider, writer, StringResources.Get(24345), includeDescription);
        writer.WriteElementString(StringResources.Get(24375), Convert.ToBase64String(Data));
        writer.WriteElementString(StringResources.Get(24367), Convert.ToBase64String(Checksum));
        writer.WriteElementString(StringResources.Get(22758), Priority.ToString(CultureInfo.InvariantCulture));

        // Each optional element is written only when its value differs from the default, meaning
        // IsEnabled when true, Kind when not default and IsActive when false. A missing element
        // leaves the matching field unchanged when ReadXml runs.
        if (IsEnabled)
        {
            writer.WriteElementString(StringResources.Get(22656), IsEnabled.ToString(CultureInfo.InvariantCulture));
        }

        if (Kind != default(ContentKind))
        {
            writer.WriteElementString(StringResources.Get(22695), Kind.ToString());
        }

        if (!IsActive)
        {
            writer.WriteElementString(StringResources.Get(22613), IsActive.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteEndElement();
    }
}
