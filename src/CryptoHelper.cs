/*
 * Creates RSA providers, saves them to and loads them from XML, and uses them to sign and verify
 * data and to wrap a symmetric key and IV, while that symmetric algorithm encrypts settings tables
 * and strings. Byte results become display text as grouped hex or a custom base-32 alphabet, and
 * matching decoders parse them back; EncodeBytes and DecodeBytes choose the pair. Two static flags
 * shared by every caller steer behaviour: PreferCsp decides how CreateRsaProvider builds its
 * provider, and LogFileErrors decides whether TryDeleteFile swallows or rethrows. Small hashes, a
 * checksum and file, trace and path helpers complete the set.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class CryptoHelper
{
    /// <summary>
    /// Defaults to true, so deletion failures are traced and swallowed unless a caller turns this
    /// off.
    /// </summary>
    private static bool logFileErrors = true;
    /// <summary>
    /// Defaults to false, so CreateRsaProvider first tries a provider built without explicit CSP
    /// parameters.
    /// </summary>
    private static bool preferCsp;

    /// <summary>
    /// Holds 32 symbols, one for each 5-bit value; the base-32 encoder indexes it directly and the
    /// decoder maps characters back with IndexOf.
    /// </summary>
    private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static bool LogFileErrors
    {
        get
        {
            return logFileErrors;
        }
        set
        {
            logFileErrors = value;
        }
    }

    public static bool PreferCsp
    {
        get
        {
            return preferCsp;
        }
        set
        {
            preferCsp = value;
        }
    }

    /// <summary>
    /// Maps a string to one of 25 bucket names, "0" to "24". Null hashes as 0 and yields "0"; "A"
    /// hashes to (35*33)^65 = 1218, and 1218 % 25 = 18 gives "18".
    /// </summary>
    public static string HashToBucket(string value)
    {
        int hash = 0;
        if (value != null)
        {
            hash = ComputeStringHash(value);
        }
        // The remainder is taken before Math.Abs, so a negative hash still lands in 0..24.
        hash = Math.Abs(hash % 25);
        return hash.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies value, keeping only characters absent from characters, so an empty set returns an
    /// equal copy; a null value returns null, which FromHexString relies on for its null check.
    /// </summary>
    public static string StripCharacters(string value, string characters)
    {
        if (value == null)
        {
            return null;
        }
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            char cur = value[i];
            if (characters.IndexOf(cur) < 0)
            {
                builder.Append(cur);
            }
        }
        return builder.ToString();
    }

    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string str = reader.ReadElementString();
        // The listed lowercase letters and line breaks are removed before decoding, so only the
        // remaining characters reach Convert.FromBase64String.
        return Convert.FromBase64String(StripCharacters(str, "acdefghjkmnpqrstwxyz\r\n"));
    }

    public static byte[] ReadBase64Element(XmlReader reader, string name)
    {
        string str = reader.ReadElementString(name);
        return Convert.FromBase64String(StripCharacters(str, "acdefghjkmnpqrstwxyz\r\n"));
    }

    public static void WriteBase64Element(XmlWriter writer, string name, byte[] data)
    {
        writer.WriteElementString(name, Convert.ToBase64String(data));
    }

    /// <summary>
    /// Writes Exponent and Modulus, then the six private components only when requested;
    /// ReadRsaParameters accepts these children in any order.
    /// </summary>
    public static void WriteRsaParameters(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        RSAParameters rSAParameters = provider.ExportParameters(includePrivateParameters);
        writer.WriteStartElement(elementName);
        WriteBase64Element(writer, "Exponent", rSAParameters.Exponent);
        WriteBase64Element(writer, "Modulus", rSAParameters.Modulus);
        if (includePrivateParameters)
        {
            WriteBase64Element(writer, "P", rSAParameters.P);
            WriteBase64Element(writer, "Q", rSAParameters.Q);
            WriteBase64Element(writer, "DP", rSAParameters.DP);
            WriteBase64Element(writer, "DQ", rSAParameters.DQ);
            WriteBase64Element(writer, "InverseQ", rSAParameters.InverseQ);
            WriteBase64Element(writer, "D", rSAParameters.D);
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Expects the reader on the start of elementName, fills an RSAParameters from its children,
    /// and imports it into provider only after the end tag is consumed.
    /// </summary>
    public static void ReadRsaParameters(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
    {
        RSAParameters rSAParameters = default(RSAParameters);
        reader.ReadStartElement(elementName);
        // Each matched case reads its element and continues the loop, so control reaches the throw
        // below only for an unrecognised child name; a repeated name overwrites the earlier value.
        while (reader.IsStartElement())
        {
            switch (reader.Name)
            {
                case "Exponent":
                    {
                        rSAParameters.Exponent = ReadBase64Element(reader); continue;
                    }
                case "Modulus":
                    {
                        rSAParameters.Modulus = ReadBase64Element(reader); continue;
                    }
                case "P":
                    {
                        rSAParameters.P = ReadBase64Element(reader); continue;
                    }
                case "Q":
                    {
                        rSAParameters.Q = ReadBase64Element(reader); continue;
                    }
                case "DP":
                    {
                        rSAParameters.DP = ReadBase64Element(reader); continue;
                    }
                case "DQ":
                    {
                        rSAParameters.DQ = ReadBase64Element(reader); continue;
                    }
                case "InverseQ":
                    {
                        rSAParameters.InverseQ = ReadBase64Element(reader); continue;
                    }
                case "D":
                    {
                        rSAParameters.D = ReadBase64Element(reader); continue;
                    }
            }
            throw new InvalidOperationException(string.Format("Invalid XML RSA key element '{0}'.", reader.Name));
        }
        reader.ReadEndElement();
        // Components absent from the XML stay null, so an element holding only Exponent and
        // Modulus imports a public key.
        provider.ImportParameters(rSAParameters);
    }

    /// <summary>
    /// Emits two uppercase hex digits per byte and a CRLF before every even index after the first,
    /// so {0x01,0x02,0x03} becomes "0102\r\n03"; an empty array gives an empty string.
    /// </summary>
    public static string ToHexString(byte[] data)
    {
        StringBuilder builder = new StringBuilder();
        Int32 i = 0;
        while (i < data.Length)
        {
            if (i > 0)
            {
                if (i % 2 == 0)
                {
                    builder.Append("\r\n");
                }
            }
            builder.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            i++;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Inverse of ToHexString: whitespace, including the CRLF breaks, is dropped first, then each
    /// two-character pair is parsed as one hex byte in either letter case.
    /// </summary>
    public static byte[] FromHexString(string value)
    {
        value = StripCharacters(value, " \t\r\n");
        // A null input survives StripCharacters as null and, like an odd length, raises
        // FormatException before any parsing.
        if (value == null || (value.Length % 2) != 0)
        {
            throw new FormatException("Invalid Base-16 string length.");
        }
        byte[] result = new byte[PassThrough(value.Length / 2)];
        int byteIndex;
        int charIndex = byteIndex = 0;
        while (charIndex < value.Length)
        {
            string pair = value.Substring(charIndex, 2);
            result[byteIndex] = byte.Parse(pair, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            charIndex += 2;
            byteIndex += 1;
        }
        return result;
    }

    /// <summary>
    /// Packs bits least-significant first into 5-bit symbols. bitPosition tracks where the next
    /// symbol ends relative to the current byte: below 8 the symbol fits inside data[i]; above 8 it
    /// takes the byte's top bits plus low bits of the next byte; at exactly 8 it takes the top five
    /// bits and moves on. For {0xFF} the first symbol is the low five bits (31, "Z") and the second
    /// the top three (7, "9"), giving "Z9".
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        StringBuilder builder = new StringBuilder();
        int i = 0;
        int bitPosition = 5;
        int groupLength;
        while (i < data.Length)
        {
            byte symbol;
            if (bitPosition > 8)
            {
                symbol = (byte)(data[i++] >> (bitPosition - 5));
                // When data[i-1] was the last byte, no further bits exist and the symbol's high
                // bits stay zero.
                if (i != data.Length)
                {
                    symbol = (byte)((byte)(data[i] << (16 - bitPosition)) >> 3 | symbol);
                }
                bitPosition -= 3;
            }
            else if (bitPosition == 8)
            {
                symbol = (byte)(data[i++] >> 3);
                bitPosition -= 3;
            }
            else
            {
                // Shifting left and then right through a byte cast clears the bits outside the
                // window, leaving bits bitPosition-5 to bitPosition-1 of data[i]; with bitPosition
                // 7 that is bits 2 to 6.
                symbol = (byte)((byte)(data[i] << (8 - bitPosition)) >> 3);
                bitPosition += 5;
            }
            builder.Append(Base32Alphabet[symbol]);
            // One plus the current length reaches a multiple of five after every fourth symbol, so
            // symbols come out in groups of four separated by '\r'.
            groupLength = builder.Length + 1;
            if (groupLength > 0)
            {
                if (groupLength % 5 == 0)
                {
                    builder.Append('\r');
                }
            }
        }
        // Removes a separator left after a final full group, so the text never ends with '\r'.
        if (builder.Length > 0 && builder[builder.Length - 1] == '\r')
        {
            builder.Remove(builder.Length - 1, 1);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reverses ToBase32String: whitespace is removed, letters are upper-cased, and the output
    /// length is the total bit count divided by 8 with leftover bits discarded, so "Z9" (10 bits)
    /// yields one byte.
    /// </summary>
    public static byte[] FromBase32String(string value)
    {
        value = StripCharacters(value, " \r\n\t");
        value = value.ToUpper();
        int length = value.Length * 5 / 8;
        byte[] result = new byte[length];
        // A two-character string gives one byte built from both symbols: 31 | 7 << 5 = 255 for
        // "Z9".
        if (value.Length < 3)
        {
            result[0] = (byte)(Base32Alphabet.IndexOf(value[0]) | Base32Alphabet.IndexOf(value[1]) << 5);
            return result;
        }
        // The buffer starts with ten bits from the first two symbols. Each outer step emits its
        // low byte and shifts it out, then refills five bits at a time until at least eight are
        // held or the characters run out.
        int buffer = Base32Alphabet.IndexOf(value[0]) | Base32Alphabet.IndexOf(value[1]) << 5;
        int bitCount = 10;
        int charIndex = 2;
        for (int i = 0; i < result.Length; i += 1)
        {
            result[i] = (byte)buffer;
            buffer = buffer >> 8;
            bitCount -= 8;
            for (; bitCount < 8 && charIndex < value.Length; bitCount += 5)
            {
                buffer = buffer | Base32Alphabet.IndexOf(value[charIndex++]) << bitCount;
            }
        }
        return result;
    }

    /// <summary>
    /// Selects the base-32 codec for DisplayMode.Base32 and hex for every other mode; DecodeBytes
    /// makes the same choice, so text must be decoded with the mode used to encode it.
    /// </summary>
    public static string EncodeBytes(byte[] data, DisplayMode mode)
    {
        if (mode == DisplayMode.Base32)
        {
            return ToBase32String(data);
        }
        return ToHexString(data);
    }

    public static byte[] DecodeBytes(string value, DisplayMode mode)
    {
        if (mode == DisplayMode.Base32)
        {
            return FromBase32String(value);
        }
        return FromHexString(value);
    }

    /// <summary>
    /// Returns a 2048-bit RSA provider. Without PreferCsp, a plain construction is tried first and
    /// any failure is swallowed. The fallback uses the machine key store and runs only on Windows;
    /// elsewhere it throws InvalidOperationException.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider provider = null;
        if (!PreferCsp)
        {
            try
            {
                provider = new RSACryptoServiceProvider(2048);
            }
            catch
            {
            }
        }
        if (provider == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new InvalidOperationException("Latest version of ManicTime key is not supported on Linux.");
            }
            CspParameters parameters = new CspParameters();
            parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            provider = new RSACryptoServiceProvider(2048, parameters);
        }
        return provider;
    }

    /// <summary>
    /// Signs the SHA-1 digest of data; VerifyData computes the digest the same way, so a signature
    /// verifies only against identical bytes and the matching public key.
    /// </summary>
    public static byte[] SignData(RSACryptoServiceProvider provider, byte[] data)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);
        return provider.SignHash(hash, null);
    }

    public static bool VerifyData(RSACryptoServiceProvider provider, byte[] data, byte[] signature)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);
        return provider.VerifyHash(hash, null, signature);
    }

    /// <summary>
    /// Encrypts the symmetric Key and IV separately with PKCS#1 v1.5 padding and frames them as
    /// [4-byte length][encrypted key][4-byte length][encrypted IV] before Base64. With a 2048-bit
    /// key each block is 256 bytes, so 520 bytes are encoded.
    /// </summary>
    public static string WrapSymmetricKey(RSACryptoServiceProvider provider, SymmetricAlgorithm algorithm)
    {
        MemoryStream stream = new MemoryStream();
        byte[] encryptedKey = provider.Encrypt(algorithm.Key, false);
        byte[] encryptedIv = provider.Encrypt(algorithm.IV, false);
        int keyLength = encryptedKey.Length;
        // BitConverter writes the length in the machine's byte order, and UnwrapSymmetricKey reads
        // it back with the same convention.
        stream.Write(BitConverter.GetBytes(keyLength), 0, 4);
        stream.Write(encryptedKey, 0, encryptedKey.Length);
        int ivLength = encryptedIv.Length;
        stream.Write(BitConverter.GetBytes(ivLength), 0, 4);
        stream.Write(encryptedIv, 0, encryptedIv.Length);
        stream.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Parses the frame written by WrapSymmetricKey and assigns the decrypted Key and IV to
    /// algorithm, so the provider must hold the private key matching the one used to wrap.
    /// </summary>
    public static void UnwrapSymmetricKey(RSACryptoServiceProvider provider, SymmetricAlgorithm algorithm, string wrappedKey)
    {
        byte[] data = Convert.FromBase64String(wrappedKey);
        MemoryStream memoryStream = new MemoryStream(data);
        byte[] lengthBytes = new byte[4];
        memoryStream.Read(lengthBytes, 0, 4);
        int keyLength = BitConverter.ToInt32(lengthBytes, 0);
        byte[] encryptedKey = new byte[keyLength];
        memoryStream.Read(encryptedKey, 0, keyLength);
        memoryStream.Read(lengthBytes, 0, 4);
        int ivLength = BitConverter.ToInt32(lengthBytes, 0);
        byte[] encryptedIv = new byte[ivLength];
        memoryStream.Read(encryptedIv, 0, encryptedIv.Length);
        // Both values must suit the algorithm's key and block sizes, or the setters throw.
        algorithm.Key = provider.Decrypt(encryptedKey, false);
        algorithm.IV = provider.Decrypt(encryptedIv, false);
    }

    /// <summary>
    /// Writes settings as XML under an "encrypted" root, one element per entry named by the key's
    /// text, through a CryptoStream into memory. Hashtable enumeration order is unspecified, so
    /// element order can vary between calls.
    /// </summary>
    public static byte[] EncryptSettings(SymmetricAlgorithm algorithm, Hashtable settings)
    {
        MemoryStream memoryStream = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter xmlTextWriter = new XmlTextWriter(cryptoStream, Encoding.UTF8);
        xmlTextWriter.WriteStartElement("encrypted");
        IDictionaryEnumerator curKeyVal = settings.GetEnumerator();
        try
        {
            while (curKeyVal.MoveNext())
            {
                DictionaryEntry entry = (DictionaryEntry)curKeyVal.Current;
                xmlTextWriter.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
            }
        }
        finally
        {
            IDisposable disposable = curKeyVal as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
        xmlTextWriter.WriteEndElement();
        // Closing the writer and then the CryptoStream flushes the final padded block; reading the
        // MemoryStream before this would return truncated ciphertext. ToArray still works after
        // the stream is closed.
        xmlTextWriter.Close();
        cryptoStream.Close();
        memoryStream.Flush();
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Decrypts data and reads it back into a Hashtable whose values are all strings; a repeated
    /// element name keeps the last value.
    /// </summary>
    public static Hashtable DecryptSettings(SymmetricAlgorithm algorithm, byte[] data)
    {
        Hashtable hashtable = new Hashtable();
        using (MemoryStream memoryStream = new MemoryStream(data))
        {
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                using (XmlTextReader xmlTextReader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
                {
                    // DTDs are rejected in the decrypted XML.
                    xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlTextReader.ReadStartElement("encrypted");
                    while (xmlTextReader.IsStartElement())
                    {
                        hashtable[xmlTextReader.Name] = xmlTextReader.ReadElementString();
                    }
                    xmlTextReader.ReadEndElement();
                }
            }
        }
        return hashtable;
    }

    /// <summary>
    /// Encrypts the UTF-8 bytes in one TransformFinalBlock call using the algorithm's current key,
    /// IV, mode and padding; DecryptString must be given an algorithm with the same settings.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        ICryptoTransform enc = algorithm.CreateEncryptor();
        var encBytes = enc.TransformFinalBlock(bytes, 0, bytes.Length);
        return encBytes;
    }

    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        ICryptoTransform dec = algorithm.CreateDecryptor();
        var decBytes = dec.TransformFinalBlock(data, 0, data.Length);
        return Encoding.UTF8.GetString(decBytes);
    }

    /// <summary>
    /// Looks for a manifest resource named after the assembly, trying a second name if the first is
    /// absent, and deserializes it as an object array whose element at index 1 is read as a
    /// Hashtable. Returns the value of the first entry whose trimmed key starts with the type's
    /// full name, or null when the resource, table or match is missing.
    /// </summary>
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string ReadEmbeddedValue(Assembly assembly, Type type)
    {
        string assemblyName = assembly.GetName().Name;
        string resourceName = assemblyName + ".iel";
        Stream stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            resourceName = assemblyName + ".Resources.The.iel";
            stream = assembly.GetManifestResourceStream(resourceName);
        }
        string result = null;
        if (stream != null)
        {
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            object[] array = binaryFormatter.Deserialize(stream) as object[];
            if (array != null)
            {
                Hashtable hashtable = array[1] as Hashtable;
                if (hashtable != null)
                {
                    IDictionaryEnumerator enumerator = hashtable.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            DictionaryEntry dictionaryEntry = (DictionaryEntry)enumerator.Current;
                            string key = dictionaryEntry.Key as string;
                            if (key != null)
                            {
                                key = key.Trim();
                                // An IndexOf result of 0 tests for a prefix, not full equality.
                                if (key.IndexOf(type.FullName) == 0)
                                {
                                    result = dictionaryEntry.Value as string;
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        IDisposable disposable = enumerator as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }
            }
            stream.Close();
        }
        return result;
    }

    /// <summary>
    /// Deletes path if it exists. Failures are rethrown when LogFileErrors is false; otherwise the
    /// message is formatted with the path and traced, and the caller continues.
    /// </summary>
    internal static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            if (!LogFileErrors)
            {
                throw;
            }
            string str = string.Format(bvz.xbo, ex.Message, path);
            TraceMessage(bvz.xbp, str);
        }
    }

    /// <summary>
    /// Writes to Trace only when the process is not user-interactive; in an interactive session the
    /// message is dropped.
    /// </summary>
    internal static void TraceMessage(string category, string message)
    {
        if (!Environment.UserInteractive)
        {
            Trace.WriteLine(category + ",   " + message);
        }
    }

    /// <summary>
    /// Prefers the assembly path reported by the license context's ITypeResolutionService.
    /// Otherwise it uses the type's assembly location, or the application base directory when type
    /// is null.
    /// </summary>
    internal static string ResolveAssemblyDirectory(LicenseContext context, Type type)
    {
        string directory = null;
        if (context != null)
        {
            if (type != null)
            {
                ITypeResolutionService typeResolutionService = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (typeResolutionService != null)
                {
                    directory = typeResolutionService.GetPathOfAssembly(type.Assembly.GetName());
                    directory = Path.GetDirectoryName(directory);
                }
            }
        }
        if (directory == null)
        {
            if (type == null)
            {
                directory = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                directory = Path.GetDirectoryName(type.Assembly.Location);
            }
        }
        return directory;
    }

    /// <summary>
    /// Returns its argument unchanged; FromHexString passes the byte count through it.
    /// </summary>
    internal static int PassThrough(int cur)
    {
        return cur;
    }

    /// <summary>
    /// Reference equality short-circuits, including two nulls; after that, a single null, a length
    /// mismatch or the first differing byte returns false.
    /// </summary>
    internal static bool ArraysEqual(byte[] first, byte[] second)
    {
        if (first == second)
        {
            return true;
        }
        if (first == null || second == null)
        {
            return false;
        }
        if (first.Length != second.Length)
        {
            return false;
        }
        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != second[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Seeds with 35 and, for each byte, multiplies by 33 and XORs in the byte, then keeps the
    /// remainder modulo 10. An empty array gives 35 % 10 = 5; {0x01} gives 1155 ^ 1 = 1154, so 4.
    /// </summary>
    internal static ushort ComputeChecksum(byte[] data)
    {
        int num = 35;
        byte[] bytes = data;
        for (int i = 0; i < bytes.Length; i++)
        {
            // Addition binds tighter than XOR, so this is (num * 33) ^ byte; overflow wraps in the
            // default unchecked context.
            num = (num << 5) + num ^ bytes[i];
        }
        num = num % 10;
        return (ushort)num;
    }

    /// <summary>
    /// Applies the same seed-35, times-33-and-XOR hash to UTF-16 code units but without reduction;
    /// HashToBucket reduces the result.
    /// </summary>
    private static int ComputeStringHash(string value)
    {
        int num = 35;
        for (int i = 0; i < value.Length; i += 1)
        {
            long num2 = value[i];
            num = (num << 5) + num ^ (int)num2;
        }
        return num;
    }
}
