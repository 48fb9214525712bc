/*
 * Checks the rules under the jobs one at a time: amount extraction, how EventJournal.Merge
 * validates, alerts and prunes, Storage defaults and refusals, how EventTree applies stream
 * events, and how SseParser frames events. Most journal tests start with an empty initial merge,
 * so later non-initial merges count events as new. Each journal uses fresh settings from Feed.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace WhishSync.Tests;

/// <summary>The rules the jobs rest on: amount parsing, merge, storage and the event stream.</summary>
public class RuleTests
{
    /// <summary>
    /// A single amount gives an upper-case currency and two decimals. Two amounts give null, and so
    /// does the comma-grouped case.
    /// </summary>
    [Theory]
    [InlineData("Received usd 5", "USD 5.00")]
    [InlineData("Paid 12.5 lbp today", "LBP 12.50")]
    [InlineData("USD 5 and USD 9", null)]
    [InlineData("1,200 USD", null)]
    public void AmountNeedsExactlyOneMatch(string text, string? expected) => Assert.Equal(expected, AmountParser.Extract(text));

    [Fact]
    public void MergeStoresOnlyValidEvents()
    {
        var journal = new EventJournal(Feed.Settings());
        journal.Merge(Feed.Of(), true, false, 1);
        var valid = Feed.Payment("ok");
        // Each of these payments breaks one rule: schema version 2, blank text, text over 6000
        // characters, an empty app name, capture an hour in the future, or an age of 30 hours
        // against a retention of 1 day.
        var feed = Feed.Of(valid,
            Feed.Payment("schema") with { SchemaVersion = 2 },
            Feed.Payment("blank", " "),
            Feed.Payment("long", new string('x', 6001)),
            Feed.Payment("app") with { AppName = "" },
            Feed.Payment("future") with { CapturedAt = Feed.Ago(-1) },
            Feed.Payment("old", ageHours: 30));
        // These entries add more rejects: an id that differs from its key, a sender that differs
        // from its parent key, and a value that is not an object.
        feed["phone1"]!["moved"] = Feed.Node(Feed.Payment("other-id"));
        feed["phone2"] = new JsonObject { ["sender"] = Feed.Node(Feed.Payment("sender")) };
        feed["phone1"]!["broken"] = "not an event";
        Assert.Equal([valid], journal.Merge(feed, false, false, 1));
        Assert.Equal(["phone1/ok"], journal.Data.Events.Keys);
    }

    [Fact]
    public void FirstSyncIsSilentUnlessCatchUp()
    {
        var feed = Feed.Of(Feed.Payment("e1"));
        var quiet = new EventJournal(Feed.Settings());
        // On the first sync without catch-up the event is stored but not returned. With catch-up
        // on, a fresh journal returns it.
        Assert.Empty(quiet.Merge(feed, true, false, 7));
        Assert.Single(quiet.Data.Events);
        Assert.Single(new EventJournal(Feed.Settings()).Merge(feed, true, true, 7));
        // A later connection's first snapshot alerts what is new since.
        Assert.Single(quiet.Merge(Feed.Of(Feed.Payment("e1"), Feed.Payment("e2")), true, false, 7));
    }

    [Fact]
    public void RepeatsAreStoredButNotAlerted()
    {
        var journal = new EventJournal(Feed.Settings());
        journal.Merge(Feed.Of(), true, false, 7);
        Assert.Single(journal.Merge(Feed.Of(Feed.Payment("e1")), false, false, 7));
        // An edited copy of a known event replaces the stored text but is not alerted again, and
        // it stays pending only once.
        Assert.Empty(journal.Merge(Feed.Of(Feed.Payment("e1", "Edited USD 7")), false, false, 7));
        Assert.Equal("Edited USD 7", journal.Data.Events["phone1/e1"].Text);
        Assert.Single(journal.Pending());
    }

    [Fact]
    public void EventsOutsideRetentionArePruned()
    {
        var settings = Feed.Settings();
        var journal = new EventJournal(settings);
        journal.Merge(Feed.Of(), true, false, 7);
        journal.Merge(Feed.Of(Feed.Payment("old", ageHours: 72), Feed.Payment("new")), false, false, 7);
        Assert.Equal(2, journal.Pending().Length);
        // A merge with 2 days of retention drops the 72-hour-old event even though the feed is
        // empty.
        journal.Merge(Feed.Of(), false, false, 2);
        Assert.Equal(["phone1/new"], journal.Data.Events.Keys);
        Assert.Single(journal.Pending());
        journal.Merge(Feed.Of(Feed.Payment("old", ageHours: 72)), false, false, 7);
        settings.RetentionDays = 1;
        // Old is stored again under 7 days. Reopening with RetentionDays set to 1 prunes it on
        // load, so loading also follows the settings' retention.
        Assert.Equal(["phone1/new"], new EventJournal(settings).Data.Events.Keys);
    }

    [Fact]
    public void StorageGivesDefaultsForMissingAndRefusesUnreadable()
    {
        Assert.Equal(7, Storage.Load<Settings>("missing-" + Guid.NewGuid().ToString("N") + ".dat").RetentionDays);
        Directory.CreateDirectory(Storage.DirectoryPath);
        var name = "unreadable-" + Guid.NewGuid().ToString("N") + ".dat";
        // An empty file and a three-byte file both count as unreadable, not as missing.
        foreach (var content in new byte[][] { [], [1, 2, 3] })
        {
            File.WriteAllBytes(Path.Combine(Storage.DirectoryPath, name), content);
            Assert.Throws<UnreadableStore>(() => Storage.Load<Settings>(name));
        }
        // A saved null also reads back as unreadable, while a saved Settings round-trips.
        Storage.Save<Settings?>(name, null);
        Assert.Throws<UnreadableStore>(() => Storage.Load<Settings>(name));
        Storage.Save(name, new Settings { BusinessId = "kept" });
        Assert.Equal("kept", Storage.Load<Settings>(name).BusinessId);
    }

    [Fact]
    public void EventTreeAppliesPutsPatchesAndDeletes()
    {
        var tree = new EventTree();
        // Put replaces the node at its path and creates missing parents. A null put deletes that
        // node. Patch sets each child under its path. A null put at the root leaves Root null.
        tree.Apply("put", "/", JsonNode.Parse("""{"a":{"e1":1}}"""));
        tree.Apply("put", "/a/e2", 2);
        tree.Apply("patch", "/b", JsonNode.Parse("""{"e3":3,"e4":4}"""));
        tree.Apply("put", "/a/e1", null);
        Assert.Equal("""{"a":{"e2":2},"b":{"e3":3,"e4":4}}""", tree.Root!.ToJsonString());
        tree.Apply("put", "/", null);
        Assert.Null(tree.Root);
    }

    [Fact]
    public async Task SseParserJoinsDataAndResetsType()
    {
        var received = new List<string>();
        // The data lines are joined with a newline, and the comment line is skipped. The type
        // resets to message after each dispatch. The final event has no blank line after it, so it
        // is never delivered.
        var stream = "event: put\ndata: {\"a\":\ndata:1}\n: keep-alive\n\ndata: plain\n\nevent: patch\ndata: unfinished\n";
        await SseParser.Read(new StringReader(stream), (type, data) => { received.Add(type + "=" + data); return Task.CompletedTask; }, CancellationToken.None);
        Assert.Equal(["put={\"a\":\n1}", "message=plain"], received);
    }
}
