/*
 * Exercises the licence endpoints of a running installation: reading, checking and saving a
 * licence, what happens to the settings file, and refusal for users without the operation. Also
 * tests the key hash, hex decoding, SettingsEntry construction and ProductLicense after Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Licensing;

namespace Tests;

public class LicenseTests
{
    /// <summary>
    /// A JSON value with a date offset and an array, used to show that a neighbouring setting
    /// survives a save as identical text.
    /// </summary>
    private const string OtherSetting = """{"Since":"2024-05-01T10:00:00+02:00","Items":[1,2]}""";

    [Fact]
    public async Task FreshInstallHasNoLicence()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        var response = await client.GetAsync("ui-api/license");

        // With no licence stored, the endpoint answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task CheckRefusesTheKey()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        // The name and key carry encoded spaces around them; the answer is "Invalid", with a null
        // upgrade date and null quantity.
        var response = await client.GetStringAsync("ui-api/license/check?licenseName=%20Name%20&licenseKey=%20KEY%20");

        Assert.Equal("""{"errorMessage":"Invalid","freeUpgradeExpirationDate":null,"quantity":null}""", response);
    }

    [Fact]
    public async Task SavingReplacesOnlyTheLicensingEntry()
    {
        // The clientSettings "global" entry holds JSON as a string value, not as a nested object.
        using var installation = new TestInstallation(settings =>
            settings["clientSettings"]!["global"] = """{"Licensing":{"License":"old"},"Other":""" + OtherSetting + "}");
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");

        var response = await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license" });

        response.EnsureSuccessStatusCode();
        var global = JObject.Parse(File.ReadAllText(installation.SettingsPath))["clientSettings"]!["global"]!.Value<string>();
        // Only Licensing.License becomes empty; "Other" keeps its exact text.
        Assert.Equal("""{"Licensing":{"License":""},"Other":""" + OtherSetting + "}", global);
    }

    /// <summary>
    /// Saving a trial or a licence with a name and key gives 500, and an unknown type gives 200. In
    /// all three cases the settings file stays byte-for-byte the same.
    /// </summary>
    [Theory]
    [InlineData("trial", HttpStatusCode.InternalServerError)]
    [InlineData("license", HttpStatusCode.InternalServerError)]
    [InlineData("unknown", HttpStatusCode.OK)]
    public async Task SavingThatFailsOrIsUnknownChangesNothing(string licenseType, HttpStatusCode expected)
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        await TestInstallation.SignInAsync(client, "admin@localhost", "admin");
        var before = File.ReadAllText(installation.SettingsPath);

        var response = await client.PostAsJsonAsync("ui-api/license", new { licenseType, licenseName = "Name", licenseKey = "KEY" });

        Assert.Equal(expected, response.StatusCode);
        Assert.Equal(before, File.ReadAllText(installation.SettingsPath));
    }

    [Fact]
    public async Task UserWithoutTheOperationIsRefused()
    {
        using var installation = new TestInstallation();
        using var client = installation.StartServer();
        await installation.CreateUserAsync("plain", "secret");
        await TestInstallation.SignInAsync(client, "plain", "secret");

        var get = await client.GetAsync("ui-api/license");
        var check = await client.GetStringAsync("ui-api/license/check?licenseName=Name&licenseKey=KEY");
        var post = await client.PostAsJsonAsync("ui-api/license", new { licenseType = "unknown" });

        // Without the operation, the GET still answers 204 and the check answers with a null
        // errorMessage; only the POST is refused with 403.
        Assert.Equal(HttpStatusCode.NoContent, get.StatusCode);
        Assert.Equal("""{"errorMessage":null,"freeUpgradeExpirationDate":null,"quantity":null}""", check);
        Assert.Equal(HttpStatusCode.Forbidden, post.StatusCode);
    }

    [Fact]
    public void KeyHashIsTheSameForEqualKeys()
    {
        // The expected value is the Base64 form of the MD5 hash of the key's UTF-8 bytes.
        var expected = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes("KEY-123")));

        // The 2000 parallel calls check that concurrent use always gives the same hash.
        var hashes = Enumerable.Range(0, 2000).AsParallel().Select(_ => LicenseKeyHashGenerator.GenerateHash("KEY-123")).ToArray();

        Assert.All(hashes, hash => Assert.Equal(expected, hash));
    }

    [Fact]
    public void HexDigitPairsAreDecodedToBytes()
    {
        // Hex digits are accepted in either case, null gives null, and a non-hex digit throws
        // ArgumentException.
        Assert.Equal([0xA1, 0xB2], HexDecoder.HexToBytes("a1B2"));
        Assert.Null(HexDecoder.HexToBytes(null));
        Assert.Throws<ArgumentException>(() => HexDecoder.HexToBytes("G0"));
    }

    [Fact]
    public void SettingsEntryReadsTheHiddenNumbers()
    {
        // Constructing a SettingsEntry throws NotSupportedException, whose message contains 7.
        var exception = Assert.Throws<NotSupportedException>(() => new SettingsEntry());

        Assert.Contains("7", exception.Message);
    }

    [Fact]
    public void ProductLicenseKeepsItsDetailsAfterDispose()
    {
        var license = new ProductLicense("KEY", 5, "Name");

        license.Dispose();

        // The cast reads LicenseKey through the System.ComponentModel.License base; all three
        // values are still readable after Dispose.
        Assert.Equal(("KEY", 5, "Name"), (((System.ComponentModel.License)license).LicenseKey, license.Quantity, license.LicenseName));
    }
}
