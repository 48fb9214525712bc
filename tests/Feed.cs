using System.Text.Json;
using System.Text.Json.Nodes;

namespace WhishSync.Tests;

/// <summary>Builds settings with their own journal file and feeds shaped as the events node.</summary>
static class Feed
{
    public static Settings Settings() => new() { DatabaseUrl = "https://test.firebaseio.com", BusinessId = "b" + Guid.NewGuid().ToString("N")[..10], Uid = Guid.NewGuid().ToString("N") };

    public static PaymentEvent Payment(string id, string text = "Received usd 5", double ageHours = 0.1, string sender = "phone1") =>
        new(id, sender, "com.example.pay", "Pay", "Payment", text, Ago(ageHours), Ago(ageHours), 1);

    public static long Ago(double hours) => DateTimeOffset.UtcNow.AddHours(-hours).ToUnixTimeMilliseconds();

    public static JsonNode Node(PaymentEvent payment) => JsonSerializer.SerializeToNode(payment, JsonSerializerOptions.Web)!;

    /// <summary>Places each event under its own sender and id, as the database holds them.</summary>
    public static JsonObject Of(params PaymentEvent[] payments)
    {
        var root = new JsonObject();
        foreach (var payment in payments)
            ((JsonObject)(root[payment.SenderUid] ??= new JsonObject()))[payment.Id] = Node(payment);
        return root;
    }
}
