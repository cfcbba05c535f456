/*
 * Covers start-up pieces: the sign-in cookie and the key files under the data directory, the
 * sampling telemetry processor, and the character-code decoder. The first test runs one server,
 * keeps its cookie and directory, disposes it, then starts a second server on the same directory
 * to show that the key is read back rather than replaced. The other two tests build their objects
 * directly, without a server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task SignInStoresEncryptedKeyThatSurvivesRestart()
    {
        HttpClient client;
        string cookie;
        string dataDir;
        using (var server = new ServerFactory())
        {
            dataDir = server.DataDir;
            // Before sign-in a protected page answers 401, and a wrong password is refused the
            // same way.
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client().GetAsync("ui-api/screenshotsSettings")).StatusCode);
            var refused = await server.Client().PostAsJsonAsync("ui-api/login", new { username = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            client = await server.SignInAsync();
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
            // A second login on a fresh client supplies a cookie to replay by hand after the
            // restart. Only its name=value part, before the first semicolon, is kept.
            var login = await server.Client().PostAsJsonAsync("ui-api/login", new { username = "admin", password = "admin" });
            cookie = login.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        }

        // Exactly one key file must exist, and its text must not parse as XML, so the key is not
        // stored as plain XML.
        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "keys"), "*.xml"));
        Assert.ThrowsAny<Exception>(() => XElement.Parse(File.ReadAllText(keyFile)));

        using var restarted = new ServerFactory(dataDir);
        var request = new HttpRequestMessage(HttpMethod.Get, "ui-api/screenshotsSettings");
        request.Headers.Add("Cookie", cookie);
        // The restarted server accepts the old cookie, and there is still one key file, so the
        // stored key was read back and no new one was made.
        Assert.Equal(HttpStatusCode.OK, (await restarted.CreateClient().SendAsync(request)).StatusCode);
        Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "keys"), "*.xml"));

        // A key file held open elsewhere is skipped for now, not deleted.
        var repository = restarted.Services.GetRequiredService<FileXmlRepository>();
        // While the file is open with FileShare.None, the repository lists no elements. Once the
        // handle is released it lists the key again, so the file was kept.
        using (File.Open(keyFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Empty(repository.GetAllElements());
        Assert.Single(repository.GetAllElements());
    }

    /// <summary>
    /// Next processor in the chain; it drops every item it receives.
    /// </summary>
    private class Sink : ITelemetryProcessor
    {
        public void Process(ITelemetry item)
        {
        }
    }

    [Fact]
    public void SamplingProcessorKeepsExcludedCategoriesAndSeverities()
    {
        // Category prefix Microsoft and threshold Warning. Items whose category matches the prefix
        // regardless of case, or with a severity such as Error, get SamplingPercentage 100. The
        // other category and a trace with no severity keep null.
        var processor = new ExtendedSamplingTelemetryProcessor(new Sink(), ["Microsoft"], SeverityLevel.Warning);

        var category = new TraceTelemetry("a", SeverityLevel.Information);
        category.Properties["CategoryName"] = "microsoft.aspnetcore.hosting";
        var otherCategory = new TraceTelemetry("b", SeverityLevel.Information);
        otherCategory.Properties["CategoryName"] = "Oblatix.Server";
        var severe = new TraceTelemetry("c", SeverityLevel.Error);
        var noLevel = new TraceTelemetry("d");
        var request = new RequestTelemetry();
        request.Properties["CategoryName"] = "Microsoft.Request";
        foreach (var item in new ITelemetry[] { category, otherCategory, severe, noLevel, request })
            processor.Process(item);

        Assert.Equal(100, ((ISupportSampling)category).SamplingPercentage);
        Assert.Null(((ISupportSampling)otherCategory).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)severe).SamplingPercentage);
        Assert.Null(((ISupportSampling)noLevel).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)request).SamplingPercentage);

        // The metric with a matching category only has to pass through without throwing. Passing
        // null for all three constructor arguments throws ArgumentNullException.
        var metric = new MetricTelemetry("m", 1);
        metric.Properties["CategoryName"] = "Microsoft";
        processor.Process(metric);
        Assert.Throws<ArgumentNullException>(() => new ExtendedSamplingTelemetryProcessor(null!, null, null));
    }

    [Fact]
    public void CharCodeDecoderGivesOneBytePerTwoDigits()
    {
        // Each pair of hex digits, in either case, becomes one byte: 0F gives 15, a1 gives 161 and
        // FF gives 255. Null input gives null, and a non-hex digit throws an exception naming that
        // character.
        Assert.Equal(new byte[] { 0x0F, 0xA1, 0xff }, CharCodeDecoder.DecodeString("0Fa1FF"));
        Assert.Null(CharCodeDecoder.DecodeString(null!));
        var error = Assert.Throws<ArgumentException>(() => CharCodeDecoder.DecodeString("0G"));
        Assert.Contains("Invalid character: G", error.Message);
    }
}
