/*
 * Exercises the mobile agent's file-backed stores and its Firebase push path inside a temporary
 * folder. The PIN file, the push-token JSON and the device registry are each written by one
 * instance and read back by a fresh instance on the same path, so a test passes only if the data
 * reached disk. The sender tests start FcmStandIn with an RSA public key. They then write a
 * service-account JSON that holds the matching private key and a token_uri under its BaseUrl, and
 * compare what FcmStandIn records in Messages. The last test wires
 * TableActivityPushNotificationService over a PosDatabase, the settings store and the same push
 * store.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CyviLia.App.Models;
using CyviLia.App.Services;
using CyviLia.Stubs.Fcm;

namespace CyviLia.Tests;

public sealed class AgentStoreAndPushTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty folder,
    /// and Dispose deletes it recursively afterwards.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("agent-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string FilePath(string name) => Path.Combine(_folder, name);

    [Fact]
    public void PinStoreStartsAtDefaultSavesDigitsAndRefusesOthers()
    {
        // No pin.txt exists yet, so Verify succeeds only against the default 1234.
        var store = new MobileAgentPinStore(FilePath("pin.txt"));
        Assert.True(store.Verify("1234"));

        store.Save("567890");
        // A second instance on the same path proves that Save wrote the file rather than only
        // changing the first instance's memory.
        var reopened = new MobileAgentPinStore(FilePath("pin.txt"));
        Assert.Equal("567890", reopened.Load());
        Assert.True(reopened.Verify("567890"));
        Assert.False(reopened.Verify("1234"));
        // The bad inputs are a letter, three digits, seven digits and empty, so both the
        // digit-only rule and the 4 to 6 length bound are hit.
        foreach (var bad in new[] { "12a4", "123", "1234567", "" })
        {
            Assert.Equal("PIN kodu 4-6 reqemden ibaret olmalidir.", Assert.Throws<ArgumentException>(() => store.Save(bad)).Message);
        }
        // Every refused Save left the stored 567890 untouched.
        Assert.Equal("567890", store.Load());
    }

    [Fact]
    public async Task PushStoreKeepsOneRegistrationPerTokenAndRemovesByToken()
    {
        var store = new LocalPushDeviceStore(FilePath("push.json"));
        // The two trailing default fields leave the timestamps to the store, which fills them in;
        // first captures the RegisteredAt it assigned.
        await store.RegisterAsync(new("t1", "c1", "Old", "android", default, default), default);
        var first = (await store.LoadAsync(default)).Single();
        // Registering token t1 again replaces its name and platform but, as asserted below, keeps
        // the first RegisteredAt and never moves LastSeen backwards.
        await store.RegisterAsync(new("t1", "c1", "New", "ios", default, default), default);
        await store.RegisterAsync(new("t2", "c2", "Other", "android", default, default), default);

        // Single with the t1 predicate would throw if re-registering had produced a second row for
        // t1.
        var again = (await new LocalPushDeviceStore(FilePath("push.json")).LoadAsync(default)).Single(device => device.Token == "t1");
        Assert.Equal(("New", "ios", first.RegisteredAt), (again.ClientName, again.Platform, again.RegisteredAt));
        Assert.True(again.LastSeen >= first.LastSeen && first.RegisteredAt != default);

        // Removal is keyed on the token alone, so t2, which belongs to another client, stays.
        await store.RemoveTokenAsync("t1", default);
        Assert.Equal("t2", (await store.LoadAsync(default)).Single().Token);
    }

    [Fact]
    public void DeviceRegistryListsASeenDeviceOnline()
    {
        // MarkSeen returns non-null for a registered client id and null for one never registered
        // through RegisterSession.
        var registry = new MobileDeviceRegistryService(FilePath("devices.json"));
        registry.RegisterSession("phone-1", "Sahib", MobileClientAppKind.Restaurant, "10.0.0.5");
        Assert.NotNull(registry.MarkSeen("phone-1", "10.0.0.6"));
        Assert.Null(registry.MarkSeen("unknown", null));

        // A fresh instance reads devices.json. The address is the one passed to MarkSeen, not to
        // RegisterSession, and the device counts as online right after being seen.
        var device = new MobileDeviceRegistryService(FilePath("devices.json")).LoadDevices().Single();
        Assert.Equal(("phone-1", "Sahib", "10.0.0.6", true), (device.ClientId, device.Name, device.RemoteAddress, device.IsOnline));
    }

    [Fact]
    public async Task SenderDeliversThroughTheStandInAndIsUnconfiguredWithoutAValidAccount()
    {
        // One key pair both signs the service account and is given to FcmStandIn as its public
        // key, so token requests signed with it are accepted.
        using var key = RSA.Create(2048);
        await using var fcm = await FcmStandIn.StartAsync(key.ExportSubjectPublicKeyInfoPem());
        string WriteAccount(string name, RSA accountKey) => WriteServiceAccount(name, accountKey, fcm);

        // IsConfigured is true once the account file parses with a usable private key.
        var sender = new FirebasePushNotificationSender(WriteAccount("sa.json", key), fcm.BaseUrl);
        Assert.True(sender.IsConfigured);
        PushDeviceRegistration[] devices = [new("tok-a", "c1", "A", "android", default, default), new("tok-b", "c2", "B", "ios", default, default)];
        // The first notification fans out to both tokens; the second goes only to tok-a through
        // the slice devices[..1].
        await sender.SendAsync(new("Merkez iade", "Masa 1: Cay iade oldu.", new Dictionary<string, string> { ["type"] = "refund" }), devices, default);
        await sender.SendAsync(new("Merkez ikram", "Masa 2: Cay ikram edildi.", new Dictionary<string, string> { ["type"] = "gift" }), devices[..1], default);

        // Each recorded message is flattened to token|title|body|data.type, and the expected order
        // follows both the device array and the order of the calls.
        Assert.Equal(
            ["tok-a|Merkez iade|Masa 1: Cay iade oldu.|refund", "tok-b|Merkez iade|Masa 1: Cay iade oldu.|refund", "tok-a|Merkez ikram|Masa 2: Cay ikram edildi.|gift"],
            fcm.Messages.Select(m => string.Join('|', m.GetProperty("token"), m.GetProperty("notification").GetProperty("title"), m.GetProperty("notification").GetProperty("body"), m.GetProperty("data").GetProperty("type"))));

        // A key the stand-in does not know gets no access token; the failure reaches the caller.
        using var otherKey = RSA.Create(2048);
        // other.json has the same shape as sa.json, so only the signing key differs.
        var stranger = new FirebasePushNotificationSender(WriteAccount("other.json", otherKey), fcm.BaseUrl);
        await Assert.ThrowsAsync<HttpRequestException>(() => stranger.SendAsync(new("t", "b"), devices, default));

        // The file parses as JSON but private_key is not a PEM key; the constructor does not throw
        // and the sender just reports itself unconfigured.
        File.WriteAllText(FilePath("broken.json"), """{"project_id":"p","client_email":"e","private_key":"not a key","token_uri":"u"}""");
        Assert.False(new FirebasePushNotificationSender(FilePath("broken.json"), fcm.BaseUrl).IsConfigured);
        // A path with no file likewise gives IsConfigured false.
        Assert.False(new FirebasePushNotificationSender(FilePath("missing.json"), fcm.BaseUrl).IsConfigured);
    }

    [Fact]
    public async Task RefundGiftAndDayEndReachTheStandInAsMainWindowJoinsThePushService()
    {
        using var key = RSA.Create(2048);
        await using var fcm = await FcmStandIn.StartAsync(key.ExportSubjectPublicKeyInfoPem());
        using var db = new PosDatabase();
        var settings = new LocalServiceSettingsStore(FilePath("settings.json"));
        // WaiterAgentName becomes the prefix of every push title, giving the expected "Merkez
        // iade", "Merkez ikram" and "Merkez gun sonu".
        settings.Save(new LocalServiceSettings { WaiterAgentName = "Merkez" });
        var devices = new LocalPushDeviceStore(FilePath("push.json"));
        // FCM keeps refusing the first phone; the other still gets each event once.
        fcm.UnavailableTokens["tok-refused"] = true;
        await devices.RegisterAsync(new("tok-refused", "c0", "Refused", "android", default, default), default);
        await devices.RegisterAsync(new("tok-a", "c1", "A", "android", default, default), default);
        var openTables = new OpenTablesRepository(db.Settings);
        var reports = new MobileReportService(db.Settings);
        // Open tables and reports both read db.Settings, and the sender is configured with the
        // same test key that FcmStandIn knows.
        var service = new TableActivityPushNotificationService(openTables, reports, devices, new FirebasePushNotificationSender(WriteServiceAccount("sa.json", key, fcm), fcm.BaseUrl), settings);
        // Ticket 7 totals 8, and each of the three orders below is also priced 8.
        var ticket = db.Insert("Tickets", new { TicketNumber = "7", Date = DateTime.Now, IsClosed = false, TotalAmount = 8m, RemainingAmount = 8m });
        // Each order's LastUpdateDateTime is one second ahead of now. OrderStates is either empty
        // or the JSON that SambaOrderStateJson builds for SambaOrderStates.StateName.
        void Order(string name, bool calculatePrice, string? state) => db.Insert("Orders", new
        {
            TicketId = ticket, MenuItemName = name, Quantity = 1m, Price = 8m, CalculatePrice = calculatePrice, DecreaseInventory = true, LastUpdateDateTime = DateTime.Now.AddSeconds(1),
            OrderStates = state is null ? "" : SambaOrderStateJson.SetState(null, SambaOrderStates.StateName, state, DateTime.Now)
        });
        // Kebab carries no state and yields no push. Cay is refunded, and Ayran is a gift with
        // CalculatePrice false.
        Order("Kebab", true, null);
        Order("Cay", true, SambaOrderStates.Refund);
        Order("Ayran", false, SambaOrderStates.Gift);

        // Three checks run in a row, yet the expected list holds the refund and the gift once
        // each, so neither repetition nor the refused token adds extra messages.
        await service.CheckNowAsync(default);
        await service.CheckNowAsync(default);
        await service.CheckNowAsync(default);
        // The work-period change produces the day-end message. That message has no productName or
        // ticketId in its data, and its type is workPeriodEnded.
        await service.NotifyWorkPeriodChangedAsync(new(true, 1, DateTime.Today, DateTime.Now.AddMinutes(1), 0), false, default);
        // This second service's sender points at a missing account and is unconfigured; its check
        // adds nothing, as the three-entry list shows.
        await new TableActivityPushNotificationService(openTables, reports, devices, new FirebasePushNotificationSender(FilePath("missing.json"), fcm.BaseUrl), settings).CheckNowAsync(default);

        Assert.Equal(
            ["Merkez iade|Cay|" + ticket, "Merkez ikram|Ayran|" + ticket, "Merkez gun sonu||"],
            fcm.Messages.Select(m => string.Join('|', m.GetProperty("notification").GetProperty("title"), Data(m, "productName"), Data(m, "ticketId"))));
        // The expected figure is formatted with "0.00" in the current culture, as the service
        // formats it. It equals the price of one of the three orders.
        Assert.Contains($"satis {8m:0.00}", fcm.Messages[2].GetProperty("notification").GetProperty("body").GetString());
        Assert.Equal("workPeriodEnded", Data(fcm.Messages[2], "type"));
    }

    /// <summary>
    /// Returns an empty string for a data key the message lacks, so the day-end row joins as
    /// "Merkez gun sonu||".
    /// </summary>
    private static string Data(JsonElement message, string key) =>
        message.GetProperty("data").TryGetProperty(key, out var value) ? value.GetString()! : string.Empty;

    /// <summary>
    /// token_uri points at FcmStandIn's /token path, so the sender fetches its access token there.
    /// The method returns the file path for the sender's constructor.
    /// </summary>
    private string WriteServiceAccount(string name, RSA accountKey, FcmStandIn fcm)
    {
        File.WriteAllText(FilePath(name), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["project_id"] = "cyvilia-test",
            ["client_email"] = "agent@cyvilia-test.iam.gserviceaccount.com",
            ["private_key"] = accountKey.ExportPkcs8PrivateKeyPem(),
            ["token_uri"] = fcm.BaseUrl + "/token"
        }));
        return FilePath(name);
    }
}
