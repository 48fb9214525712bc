/*
 * Keeps a persisted journal of payment events keyed "senderUid/id", along with a Seen map of key
 * to receive time and a list of pending alerts. The constructor loads the journal and trims events
 * to the retention window; Seen is kept for 30 days so that events already pruned still do not
 * alert twice. Merge validates the synced feed, stores events and queues alerts only for keys
 * never seen before. Pending, RecordShown and Dismiss then drive the alert display. Every mutating
 * step saves the journal immediately.
 */
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WhishSync;

public sealed class AuthorizationException : Exception { public AuthorizationException(string message) : base(message) { } }

/// <summary>Payment tracking and durable notification inbox.</summary>
public sealed class EventJournal
{
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    readonly string filename;
    public Journal Data { get; }

    public EventJournal(Settings settings)
    {
        filename = Storage.JournalName(settings);
        Data = Storage.Load<Journal>(filename);
        // Backfills Seen from stored events so they are not treated as new on the next merge.
        foreach (var kv in Data.Events) Data.Seen.TryAdd(kv.Key, kv.Value.ReceivedAt);
        // Retention is clamped to 1–30 days: a setting of 0 keeps one day, 90 keeps thirty.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(settings.RetentionDays, 1, 30)).ToUnixTimeMilliseconds();
        foreach (var old in Data.Events.Where(x => x.Value.ReceivedAt < cutoff).Select(x => x.Key).ToArray()) Data.Events.Remove(old);
        PruneSeen(); Storage.Save(filename, Data);
    }

    /// <summary>Adds new local records. First sync stays silent unless catch-up is requested.</summary>
    public List<PaymentEvent> Merge(JsonNode? root, bool initial, bool catchUp, int days)
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
        var fresh = new List<PaymentEvent>();
        // Expected feed shape: an object of user IDs, each holding an object of item IDs mapped to
        // events; any other shape is ignored.
        if (root is JsonObject users) foreach (var user in users)
            if (user.Value is JsonObject items) foreach (var item in items)
            {
                PaymentEvent? entry;
                // An item that fails JSON deserialization is skipped rather than failing the
                // merge.
                try { entry = item.Value?.Deserialize<PaymentEvent>(JsonOptions); }
                catch (JsonException) { continue; }
                // An event is accepted only if its ID and sender match the keys it sits under and
                // it falls within the window. Its text must be non-blank and at most 6,000
                // characters, and its capture time positive and no more than five minutes ahead of
                // now.
                bool valid =
                    entry?.SchemaVersion == 1 &&
                    entry.Id == item.Key &&
                    entry.SenderUid == user.Key &&
                    entry.ReceivedAt >= cutoff &&
                    !string.IsNullOrWhiteSpace(entry.Text) &&
                    entry.Text.Length <= 6000 &&
                    !string.IsNullOrWhiteSpace(entry.AppName) &&
                    entry.CapturedAt >= 1 &&
                    entry.CapturedAt <= DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds();
                if (!valid) continue;
                var key = user.Key + "/" + item.Key;
                // Any incoming FirstShownAt is replaced by the stored one, or null for a new key.
                entry = entry! with { FirstShownAt = Data.Events.GetValueOrDefault(key)?.FirstShownAt };   // never erase visibility evidence
                Data.Events[key] = entry!;
                // Repeats, and everything during a rebuild, are stored but never alerted;
                // Rebuilding is cleared at the end of this call.
                if (!Data.Seen.TryAdd(key, entry!.ReceivedAt) || Data.Rebuilding) continue;
                // Only the very first merge with initial set is silent: initial true, Initialized
                // false and catchUp false queues nothing.
                if (!initial || Data.Initialized || catchUp) { fresh.Add(entry!); Data.PendingAlerts.Add(key); }
            }

        // This prune uses the merge's days argument, not the retention setting.
        foreach (var old in Data.Events.Where(x => x.Value.ReceivedAt < cutoff).Select(x => x.Key).ToArray()) Data.Events.Remove(old);
        PruneSeen();
        // Drops alerts whose event was just pruned.
        Data.PendingAlerts.RemoveAll(key => !Data.Events.ContainsKey(key));
        Data.Rebuilding = false; Data.Initialized = true; Storage.Save(filename, Data);
        return fresh.OrderBy(x => x.ReceivedAt).ToList();
    }
    public PaymentEvent[] Pending() => Data.PendingAlerts.Where(Data.Events.ContainsKey).Select(key => Data.Events[key]).OrderBy(x => x.ReceivedAt).ToArray();
    public void RecordShown(PaymentEvent item)
    {
        var key = item.SenderUid + "/" + item.Id;
        // Unknown keys are ignored, and only the first display time is kept.
        if (!Data.Events.TryGetValue(key, out var current) || current.FirstShownAt != null) return;
        Data.Events[key] = current with { FirstShownAt = DateTimeOffset.Now };
        Storage.Save(filename, Data);
    }
    /// <summary>
    /// Dismissing clears the alert but leaves the event in the journal.
    /// </summary>
    public void Dismiss(PaymentEvent item) { Data.PendingAlerts.Remove(item.SenderUid + "/" + item.Id); Storage.Save(filename, Data); }
    void PruneSeen()
    {
        // Seen has a fixed 30-day horizon, independent of retention.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeMilliseconds();
        foreach (var id in Data.Seen.Where(x => x.Value < cutoff).Select(x => x.Key).ToArray()) Data.Seen.Remove(id);
    }
}
