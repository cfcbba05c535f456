/*
 * Holds a report's settings and converts them to and from an XML element, with an RSA signing
 * provider and two byte arrays, payload and checksum, that are kept as a cache. Changing Comment
 * or SortOrder clears that cache, and the Payload and Checksum getters call SettingsLoader.xaz to
 * refill it when it is empty. LoadFromString and SerializeToString wrap ReadProperties and
 * WriteProperties. The reader assigns fields directly, so it bypasses the range check and the
 * cache clearing done by the setters.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Xml.Schema;

internal class ReportSettings
{
    private string title;
    private string comment;
    private int sortOrder;
    private bool isEnabled;
    private DisplayMode mode;
    private bool isHidden;
    /// <summary>
    /// Created in the constructor, and replaced with a new provider each time Comment changes to a
    /// different value.
    /// </summary>
    private System.Security.Cryptography.RSACryptoServiceProvider signingProvider;
    /// <summary>
    /// A null value means the cache is empty, and the next Payload getter call goes through
    /// SettingsLoader.xaz.
    /// </summary>
    private byte[] payload;
    private byte[] checksum;

    public string Title
    {
        get
        {
            return this.title;
        }
        set
        {
            this.title = value;
        }
    }

    public string Comment
    {
        get
        {
            return this.comment;
        }
        set
        {
            // Setting the same comment again keeps the current provider and the cached bytes.
            if ((value != this.comment))
            {
                this.comment = value;
                // Assigning a different comment replaces the key provider and clears both cached
                // arrays, so the next Payload or Checksum read calls the loader again.
                this.signingProvider = CryptoHelper.CreateRsaProvider();
                this.payload = null;
                this.checksum = null;
            }
        }
    }

    public int SortOrder
    {
        get
        {
            return this.sortOrder;
        }
        set
        {
            // Both bounds are inclusive, so values equal to yyt(7) or yyt(8) are accepted; the
            // constructor's default is yyt(7).
            if (((value < ConstantProvider.yyt(7))
                        || (value > ConstantProvider.yyt(8))))
            {
                throw new System.ArgumentOutOfRangeException(StringConstants.yyn(39371), StringConstants.yyn(39383));
            }
            if ((value != this.sortOrder))
            {
                this.sortOrder = value;
                // A different order invalidates the cached bytes but keeps the signing provider,
                // unlike Comment.
                this.payload = null;
                this.checksum = null;
            }
        }
    }

    public DisplayMode Mode
    {
        get
        {
            return this.mode;
        }
        set
        {
            this.mode = value;
        }
    }

    public bool IsEnabled
    {
        get
        {
            return this.isEnabled;
        }
        set
        {
            this.isEnabled = value;
        }
    }

    public bool IsHidden
    {
        get
        {
            return this.isHidden;
        }
        set
        {
            this.isHidden = value;
        }
    }

    public int StatusCode
    {
        get
        {
            // Returns one of two constants chosen only by isHidden.
            if ((this.isHidden == false))
            {
                return ConstantProvider.yyt(9);
            }
            return ConstantProvider.yyt(10);
        }
    }

    internal System.Security.Cryptography.RSACryptoServiceProvider SigningProvider
    {
        get
        {
            return this.signingProvider;
        }
    }

    internal byte[] Payload
    {
        get
        {
            if ((this.payload == null))
            {
                // The field is returned after this call, so the result is whatever the loader left
                // in the field.
                SettingsLoader.xaz(this);
            }
            return this.payload;
        }
        set
        {
            this.payload = value;
        }
    }

    internal byte[] Checksum
    {
        get
        {
            if ((this.checksum == null))
            {
                SettingsLoader.xaz(this);
            }
            return this.checksum;
        }
        set
        {
            this.checksum = value;
        }
    }

    public virtual void LoadFromString(string xml)
    {
        // This constructor parses the string as an XML fragment with no parser context.
        System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(xml, (System.Xml.XmlNodeType)ConstantProvider.yyt(2), null);
        // A DOCTYPE in the input throws instead of being processed.
        xmlReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
        this.ReadProperties(xmlReader);
        xmlReader.Close();
    }

    public virtual string SerializeToString(bool includePrivate)
    {
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(stringWriter);
        this.WriteProperties(xmlTextWriter, includePrivate);
        string value = stringWriter.ToString();
        xmlTextWriter.Close();
        stringWriter.Close();
        return value;
    }

    public virtual void ReadProperties(System.Xml.XmlReader reader)
    {
        // Any root name is accepted here; only the child element names are checked.
        reader.ReadStartElement();
        // Child elements may come in any order; a repeated element overwrites the earlier value.
        while ((reader.IsStartElement() == true))
        {
            string name = reader.Name;
            if ((name == StringConstants.yyn(39321)))
            {
                this.title = reader.ReadElementString();
            }
            else if ((name == StringConstants.yyn(39502)))
            {
                this.comment = reader.ReadElementString();
            }
            else if ((name == StringConstants.yyn(39530)))
            {
                CryptoHelper.ReadRsaParameters(this.signingProvider, reader, StringConstants.yyn(39530));
            }
            else if ((name == StringConstants.yyn(39458)))
            {
                this.payload = CryptoHelper.ReadBase64Element(reader, StringConstants.yyn(39458));
            }
            else if ((name == StringConstants.yyn(39426)))
            {
                this.checksum = CryptoHelper.ReadBase64Element(reader, StringConstants.yyn(39426));
            }
            else if ((name == StringConstants.yyn(39542)))
            {
                // Assigned directly, so a value outside the SortOrder range is not rejected here.
                this.sortOrder = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
            }
            else if ((name == StringConstants.yyn(39630)))
            {
                // bool.Parse accepts "True" or "False" in any letter case and throws on other
                // text.
                this.isEnabled = bool.Parse(reader.ReadElementString());
            }
            else if ((name == StringConstants.yyn(39596)))
            {
                // Enum.Parse is case-sensitive here and throws on a name that DisplayMode does not
                // define.
                this.mode = ((DisplayMode)(System.Enum.Parse(typeof(DisplayMode), reader.ReadElementString())));
            }
            else if ((name == StringConstants.yyn(39805)))
            {
                this.isHidden = bool.Parse(reader.ReadElementString());
            }
            else
            {
                string format = StringConstants.yyn(39769);
                // An unknown child element stops the whole read, and fields read before it keep
                // their new values.
                throw new System.InvalidOperationException(string.Format(format, ((object)(reader.Name))));
            }
        }
        reader.ReadEndElement();
    }

    public virtual void WriteProperties(System.Xml.XmlWriter writer, bool includePrivate)
    {
        writer.WriteStartElement(StringConstants.yyn(40046));
        writer.WriteElementString(StringConstants.yyn(39955), this.Title);
        // The comment is written only in private output; includePrivate is also passed on to the
        // RSA writer below.
        if ((includePrivate == true))
        {
            writer.WriteElementString(StringConstants.yyn(39967), this.Comment);
        }
        CryptoHelper.WriteRsaParameters(this.SigningProvider, writer, StringConstants.yyn(40175), includePrivate);
        // Reads through the property, so an empty cache is refilled by the loader before encoding.
        writer.WriteElementString(StringConstants.yyn(40130), System.Convert.ToBase64String(this.Payload));
        writer.WriteElementString(StringConstants.yyn(40125), System.Convert.ToBase64String(this.Checksum));
        writer.WriteElementString(StringConstants.yyn(40113), this.SortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // IsEnabled is written only when true and Mode only when non-zero; a reader that omits
        // them keeps the current field values.
        if ((this.IsEnabled == true))
        {
            writer.WriteElementString(StringConstants.yyn(40076), this.IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if ((this.Mode != 0))
        {
            writer.WriteElementString(StringConstants.yyn(40288), this.Mode.ToString());
        }
        if ((this.IsHidden == false))
        {
            writer.WriteElementString(StringConstants.yyn(40307), this.IsHidden.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }

    public ReportSettings()
    {
        // The default order sits on the lower bound that the SortOrder setter accepts.
        this.sortOrder = ConstantProvider.yyt(7);
        this.isHidden = ConstantProvider.yyt(2) != 0;
        this.signingProvider = CryptoHelper.CreateRsaProvider();
    }
}
