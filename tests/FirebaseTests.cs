using System.Text.Json.Nodes;
using System.Threading.Channels;
using Xunit;

namespace WhishSync.Tests;

/// <summary>Sign-in and receive through FirebaseClient against the stand-in in stubs/.</summary>
public class FirebaseTests : IDisposable
{
    /// <summary>
    /// This is the upper bound for each awaited read and for Run to end, so a hang fails the test
    /// instead of blocking it.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    readonly FirebaseStandIn firebase = new("test-key");
    readonly Settings settings = Feed.Settings();
    readonly FirebaseClient client;
    readonly List<string> statuses = [];

    public FirebaseTests()
    {
        settings.ApiKey = "test-key"; settings.DatabaseUrl = firebase.Origin;
        client = new FirebaseClient(settings, firebase.Origin, firebase.Origin);
        // Texts are appended under a lock. The tests read the last one only after Run has
        // finished.
        client.Status += text => { lock (statuses) statuses.Add(text); };
    }

    public void Dispose() { client.Dispose(); firebase.Dispose(); }

    async Task<string> SignIn()
    {
        var uid = firebase.AddAccount("cashier@example.com", "secret1");
        await client.SignIn("cashier@example.com", "secret1", CancellationToken.None);
        return uid;
    }

    /// <summary>
    /// This must run after SignIn, because SignIn sets settings.Uid to the account's uid, and the
    /// member record is written under that uid.
    /// </summary>
    void Member(JsonNode member, int retentionDays)
    {
        firebase.Write($"businesses/{settings.BusinessId}/members/{settings.Uid}", member);
        firebase.Write($"businesses/{settings.BusinessId}/settings", new JsonObject { ["retentionDays"] = retentionDays });
    }

    [Fact]
    public async Task SignInStoresTheSession()
    {
        // The handler is attached before SignIn so that a change raised during sign-in is seen.
        var changed = false; client.CredentialsChanged += () => changed = true;
        var uid = await SignIn();
        Assert.True(changed);
        Assert.Equal(uid, settings.Uid);
        Assert.Equal("cashier@example.com", settings.Email);
        Assert.NotEmpty(settings.RefreshToken);
    }

    [Fact]
    public async Task ReceiverDeliversRetainedThenNewEvents()
    {
        await SignIn();
        Member(new JsonObject { ["enabled"] = true, ["role"] = "receiver" }, 5);
        firebase.Write($"businesses/{settings.BusinessId}/events/phone1/e1", Feed.Node(Feed.Payment("e1")));
        var journal = new EventJournal(settings);
        var merged = Channel.CreateUnbounded<(bool Initial, List<PaymentEvent> Fresh)>();
        // Each snapshot stores its retention days, merges into the journal and queues the outcome,
        // so the test reads snapshots in the order they arrive.
        client.Snapshot += (tree, initial, days) => { settings.RetentionDays = days; merged.Writer.TryWrite((initial, journal.Merge(tree, initial, settings.CatchUp, days))); };
        using var cancellation = new CancellationTokenSource();
        // Run is started without awaiting it, so snapshots arrive while the test reads the
        // channel. Cancelling later ends it.
        var run = client.Run(cancellation.Token);
        // One timeout covers both reads, so together they must finish within Wait.
        using var timeout = new CancellationTokenSource(Wait);
        var first = await merged.Reader.ReadAsync(timeout.Token);
        Assert.True(first.Initial);
        // e1 was written before Run started, so the first snapshot is initial: the event is stored
        // in the journal but not alerted.
        Assert.Empty(first.Fresh);
        Assert.Equal(5, settings.RetentionDays);
        Assert.Contains("phone1/e1", journal.Data.Events.Keys);
        // The write reaches the open stream under the events node, so the next snapshot lists only
        // e2 as fresh and pending.
        firebase.Write($"businesses/{settings.BusinessId}/events/phone1/e2", Feed.Node(Feed.Payment("e2")));
        var next = await merged.Reader.ReadAsync(timeout.Token);
        Assert.Equal("e2", Assert.Single(next.Fresh).Id);
        Assert.Equal("e2", Assert.Single(journal.Pending()).Id);
        cancellation.Cancel();
        await run.WaitAsync(Wait);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        firebase.AddAccount("cashier@example.com", "secret1");
        await Assert.ThrowsAsync<AuthorizationException>(() => client.SignIn("cashier@example.com", "wrong", CancellationToken.None));
    }

    [Theory]
    [InlineData(false, 7, "Receiver authorization required or revoked")]
    [InlineData(true, 31, "Owner must set retentionDays from 1 to 30")]
    public async Task RunEndsWhenTheDeviceIsNotAllowed(bool enabled, int retentionDays, string status)
    {
        await SignIn();
        Member(new JsonObject { ["enabled"] = enabled, ["role"] = "receiver" }, retentionDays);
        // No cancellation is passed, so Run must end by itself once it sees the refused member or
        // the out-of-range retention, and the last status names the reason.
        await client.Run(CancellationToken.None).WaitAsync(Wait);
        Assert.Equal(status, statuses[^1]);
    }

    [Fact]
    public async Task UnknownRefreshTokenEndsRun()
    {
        await SignIn();
        settings.RefreshToken = "unknown";
        await client.Run(CancellationToken.None).WaitAsync(Wait);
        Assert.Equal("Device session revoked or expired. Sign in again.", statuses[^1]);
    }
}
