/*
 * On systems other than Windows, this sets up ASP.NET Core data protection to store its keys in a
 * FileXmlRepository taken from the Autofac container, and it sets no framework XML encryptor. On
 * Windows, nothing is registered here.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Cryptography;

internal static class DataProtectionConfigurationExtensions
{
    public static void AddDataProtectionKeyManagement(this IServiceCollection serviceCollection, IContainer container)
    {
        if (!OperatingSystem.IsWindows())
            serviceCollection
                .AddDataProtection()
                .AddKeyManagementOptions(o =>
                {
                    o.XmlEncryptor = new NullXmlEncryptor();
                    // The container must be able to resolve FileXmlRepository by the time these
                    // key management options are first built.
                    o.XmlRepository = container.Resolve<FileXmlRepository>();
                });
    }
}
