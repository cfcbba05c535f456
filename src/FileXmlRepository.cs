using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared;

/// <summary>
/// Keeps data protection keys as encrypted XML files in the "keys" folder under the data directory,
/// one file per friendly name.
/// </summary>
internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
    private readonly ILogger _logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot, ILoggerFactory loggerFactory)
    {
        _globalAppSettingsSnapshot = globalAppSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var keySettingsDirectory = GetKeyDataDirectory();
        // No folder yet means no keys, so the framework will create and store a new one.
        if (!keySettingsDirectory.Exists)
            return [];

        // Only top-level *.xml files are read. Files that fail to load come back as null and are
        // left out.
        var xElements = keySettingsDirectory
                        .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                        .Select(GetElement)
                        .Where(c => c is not null)
                        .Cast<XElement>()
                        .ToArray();
        return xElements;
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null)
            throw new ArgumentNullException(nameof(element));

        // The friendly name becomes the file name. Empty names, backslashes and whitespace are
        // rejected. Other characters, such as '/', are not checked.
        if (string.IsNullOrEmpty(friendlyName) || friendlyName.Any(c => c == '\\' || char.IsWhiteSpace(c)))
            throw new InvalidOperationException($"{nameof(friendlyName)} \"{friendlyName}\" is not valid.");

        var dataDirectory = GetKeyDataDirectory();
        var file = Path.Combine(dataDirectory.FullName, friendlyName + ".xml");

        _logger.LogInformation("Storing XML key element with friendly name {Name} to {File}", friendlyName, file);

        if (!dataDirectory.Exists)
            dataDirectory.Create();

        var bytes = XmlAesEncryption.EncryptXml(element);
        // An existing file with the same friendly name is overwritten. The bytes are written
        // beside it first, so a reader never sees a partly written key file.
        File.WriteAllBytes(file + ".tmp", bytes);
        File.Move(file + ".tmp", file, true);
    }

    private XElement? GetElement(FileSystemInfo fileSystemInfo)
    {
        return GetElement(fileSystemInfo.FullName);
    }

    private XElement? GetElement(string fileName)
    {
        XElement? xElement;
        try
        {
            var bytes = File.ReadAllBytes(fileName);
            xElement = XmlAesEncryption.DecryptXml(bytes);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not load key from file {File}", fileName);
            // A file that cannot be decrypted is deleted, for example after the key or vector
            // changes. The protected data it covered can no longer be read. A file that cannot be
            // read for now, such as one held open elsewhere, is kept.
            if (e is not IOException and not UnauthorizedAccessException)
                File.Delete(fileName);
            xElement = null;
        }

        return xElement;
    }

    private DirectoryInfo GetKeyDataDirectory()
    {
        return new DirectoryInfo(Path.Combine(_globalAppSettingsSnapshot.DataDir(), "keys"));
    }
}
