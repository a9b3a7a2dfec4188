using System.Net;
using System.Security.Cryptography;
using OblaRo.Core;
using OblaRo.Kitchen;
using static OblaRo.Kitchen.Tests.KitchenTestHost;

namespace OblaRo.Kitchen.Tests;

public sealed class KitchenProtocolRuleTests
{
    [Theory]
    [InlineData("other key", 0)]
    [InlineData("other path", 0)]
    [InlineData("timestamp moved", 1)]
    [InlineData("stale", -301)]
    public void A_sealed_message_opens_only_under_its_key_path_and_time(string fault, int shift)
    {
        // Each case changes one thing after sealing: the opening key, the path it is opened for,
        // the timestamp by 1, or the timestamp 301 into the past.
        var key = KitchenWire.ReadKey(KitchenHttpClient.CreateSharedKey());
        var envelope = KitchenJson.Decode<KitchenEnvelope>(KitchenWire.Protect(new KitchenHistoryQuery("t1"), key, "POST /kds/v1/history"));
        var sealedText = KitchenJson.Encode(envelope with { Timestamp = envelope.Timestamp + shift });
        var openKey = fault == "other key" ? KitchenWire.ReadKey(KitchenHttpClient.CreateSharedKey()) : key;
        var context = fault == "other path" ? "POST /kds/v1/tickets" : "POST /kds/v1/history";

        Assert.ThrowsAny<CryptographicException>(() => KitchenWire.Unprotect<KitchenHistoryQuery>(sealedText, openKey, context));
        // The unchanged envelope opens under its own key and path, so each failure above comes
        // from the one change alone.
        Assert.Equal("t1", KitchenWire.Unprotect<KitchenHistoryQuery>(KitchenJson.Encode(envelope), key, "POST /kds/v1/history").Value.TicketId);
    }

    [Theory]
    [InlineData("other-store", 400)]
    [InlineData("changed resend", 409)]
    public async Task The_store_refusals_reach_the_till_as_authenticated_statuses(string fault, int status)
    {
        using var kds = new KitchenTestHost();
        using var till = kds.Till();
        var order = Order(kds.StoreId, "s1", "Unpaid", Line("a", "Soup"));
        await till.SubmitAsync(order);
        // The other-store case takes a new id, s2, so it is not met as a resend; the changed
        // resend keeps s1 with quantity 3.
        var refused = fault == "other-store" ? order with { SubmissionId = "s2", StoreId = "other-store" } : order with { Lines = [Line("a", "Soup", 3)] };

        var error = await Assert.ThrowsAsync<KitchenRemoteException>(() => till.SubmitAsync(refused));
        Assert.Equal((status, true), (error.StatusCode, error.Authenticated));
        // Neither refusal touches the ticket, which stays at its first revision.
        Assert.Equal(1, Assert.Single(await till.ListTicketsAsync()).Revision);
    }

    private static readonly KitchenLanAddress[] Lan = [new(IPAddress.Parse("10.0.0.5"), 24, true, 1), new(IPAddress.Parse("8.8.8.5"), 24, true, 2)];

    [Theory]
    [InlineData("10.0.0.7", "http://10.0.0.5:5198/", true)]
    [InlineData("8.8.8.7", "http://8.8.8.5:5198/", false)]
    [InlineData("10.0.1.7", "http://10.0.0.5:5198/", false)]
    [InlineData("10.0.0.7", "http://10.0.0.9:5198/", false)]
    [InlineData("10.0.0.7", "http://kitchen:5198/", false)]
    [InlineData("10.0.0.7", "http://10.0.0.5:80/", false)]
    public void A_display_answers_only_private_neighbours_with_an_address_it_owns(string requester, string prefix, bool answers)
    {
        var nonce = Guid.NewGuid().ToString("N");
        var reply = KitchenDiscovery.CreateReply(KitchenDiscovery.Query(nonce), IPAddress.Parse(requester), new KitchenDiscoveryInfo(prefix, "store-1", "Grill"), Lan);
        Assert.Equal(answers, reply is not null);
        if (reply is null) return;
        var display = KitchenDiscovery.ReadReply(reply, new IPEndPoint(IPAddress.Parse("10.0.0.5"), KitchenDiscovery.Port), nonce, Lan);
        Assert.Equal(new KitchenDiscoveredDisplay("http://10.0.0.5:5198/", "store-1", "Grill"), display);
    }

    [Theory]
    [InlineData("10.0.0.9", 5198, true, "http://10.0.0.9:6000/")]
    [InlineData("10.0.0.9", 5198, false, null)]
    [InlineData("10.0.0.9", 5199, true, null)]
    [InlineData("10.0.3.9", 5198, true, null)]
    public void A_till_takes_a_reply_only_for_its_query_and_from_the_sender_address(string sender, int port, bool sameNonce, string? endpoint)
    {
        var nonce = Guid.NewGuid().ToString("N");
        // The reply advertises another host's prefix; the till uses the sender address instead.
        var reply = KitchenDiscovery.CreateReply(KitchenDiscovery.Query(nonce), IPAddress.Parse("10.0.0.7"), new KitchenDiscoveryInfo("http://10.0.0.5:6000/", "store-1", "Grill"), Lan)!;
        var display = KitchenDiscovery.ReadReply(reply, new IPEndPoint(IPAddress.Parse(sender), port), sameNonce ? nonce : Guid.NewGuid().ToString("N"), Lan);
        Assert.Equal(endpoint, display?.Endpoint);
    }
}

public sealed class KitchenProjectionRuleTests
{
    [Fact]
    public void A_sale_projects_only_live_lines_on_their_display_route_under_stable_ids()
    {
        var sale = SaleSnapshot.Create(1, 1, new TaxRates(0, 0, 0, 0, 0)) with
        {
            Lines = [new DetailLine { Noline = 1, Descrip = "Steak", Qty = 1, Kitchen = 1 },
                new DetailLine { Noline = 2, Descrip = "Voided soup", Qty = 1, Kitchen = 1, Borrador = 1 },
                new DetailLine { Noline = 3, Descrip = "Returned salad", Qty = -1, Kitchen = 1 },
                new DetailLine { Noline = 4, Descrip = "Wine", Qty = 1, Kitchen = 1, KitchenDisplayKitchen = 0, KitchenDisplayBar = 1 }]
        };
        var first = KitchenProjection.FromSale(sale, "op-1", "store-1", "Till 1");
        // Projecting the same sale twice must give the same ids, so a resent sale is recognised as
        // a duplicate.
        var again = KitchenProjection.FromSale(sale, "op-1", "store-1", "Till 1");

        Assert.Equal([("Kitchen", "Steak"), ("Bar", "Wine")], first.Select(x => (x.Route, Assert.Single(x.Lines).Name)));
        Assert.Equal(first.Select(x => x.SubmissionId), again.Select(x => x.SubmissionId));
        Assert.Equal(first.Select(KitchenIdentity.TicketId), again.Select(KitchenIdentity.TicketId));
    }
}
