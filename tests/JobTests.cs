/*
 * Each test runs one job end to end through Storage and EventJournal: recovering from unreadable
 * settings, rebuilding an unreadable journal without alerts, taking a popup from pending to
 * dismissed, and formatting a history line. Files are written under the real
 * Storage.DirectoryPath, and each journal test builds its own settings through Feed.
 */
using Xunit;

namespace WhishSync.Tests;

/// <summary>One test a job, joined as Program and MainWindow join the parts.</summary>
public class JobTests
{
    [Fact]
    public void UnreadableSettingsAreArchivedAndFreshSettingsFollow()
    {
        Directory.CreateDirectory(Storage.DirectoryPath);
        var path = Path.Combine(Storage.DirectoryPath, "settings.dat");
        // These bytes are not a saved settings record, so loading them must throw UnreadableStore
        // rather than give defaults.
        File.WriteAllBytes(path, [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29]);
        var error = Assert.Throws<UnreadableStore>(() => Storage.Load<Settings>("settings.dat"));
        // Archive moves the file to BackupPath. With no file left, the next Load returns default
        // settings, whose BusinessId is shop-main.
        error.Archive();
        Assert.True(File.Exists(error.BackupPath));
        Assert.False(File.Exists(path));
        Assert.Equal("shop-main", Storage.Load<Settings>("settings.dat").BusinessId);
    }

    [Fact]
    public void UnreadableHistoryIsRebuiltWithoutAlerts()
    {
        var settings = Feed.Settings();
        Directory.CreateDirectory(Storage.DirectoryPath);
        File.WriteAllText(Path.Combine(Storage.DirectoryPath, Storage.JournalName(settings)), "not protected");
        Assert.Throws<UnreadableStore>(() => new EventJournal(settings)).Archive();
        // The Rebuilding flag is set and saved before the merge. With it set, even an initial
        // merge with catch-up on alerts nothing and leaves nothing pending. The event is still
        // stored and saved, as the reopened journal shows.
        var journal = new EventJournal(settings); journal.Data.Rebuilding = true; Storage.Save(Storage.JournalName(settings), journal.Data);
        Assert.Empty(journal.Merge(Feed.Of(Feed.Payment("e1")), true, true, 7));
        Assert.Empty(journal.Pending());
        Assert.Single(new EventJournal(settings).Data.Events);
    }

    [Fact]
    public void PopupIsPendingUntilDismissedAndKeepsItsFirstShownTime()
    {
        var settings = Feed.Settings();
        var journal = new EventJournal(settings);
        // An empty initial merge comes first, so the later non-initial merge treats e1 as new and
        // returns it as an alert.
        journal.Merge(Feed.Of(), true, false, 7);
        var payment = Assert.Single(journal.Merge(Feed.Of(Feed.Payment("e1")), false, false, 7));
        Assert.Equal(payment, Assert.Single(journal.Pending()));
        journal.RecordShown(payment);
        var first = journal.Data.Events["phone1/e1"].FirstShownAt;
        Assert.NotNull(first);
        journal.RecordShown(payment);
        // A second RecordShown and an initial re-merge of the same event must both keep the first
        // FirstShownAt.
        journal.Merge(Feed.Of(Feed.Payment("e1")), true, false, 7);
        Assert.Equal(first, journal.Data.Events["phone1/e1"].FirstShownAt);
        // Reopening shows that pending state is saved. Dismiss saves too, since a fresh journal
        // has nothing pending, but it keeps the event in history.
        var reopened = new EventJournal(settings);
        Assert.Single(reopened.Pending());
        reopened.Dismiss(payment);
        Assert.Empty(reopened.Pending());
        Assert.Empty(new EventJournal(settings).Pending());
        Assert.Contains("phone1/e1", reopened.Data.Events.Keys);
    }

    [Fact]
    public void HistoryShowsAmountAndDisplayTime()
    {
        var journal = new EventJournal(Feed.Settings());
        journal.Merge(Feed.Of(), true, false, 7);
        // The display line carries the parsed amount, plus a placeholder until RecordShown stores
        // a display time.
        var payment = journal.Merge(Feed.Of(Feed.Payment("e1", "Received usd 5 from Rami")), false, false, 7)[0];
        Assert.Contains("USD 5.00", payment.Display);
        Assert.Contains("No display time recorded", payment.Display);
        journal.RecordShown(payment);
        Assert.DoesNotContain("No display time recorded", journal.Data.Events["phone1/e1"].Display);
    }
}
