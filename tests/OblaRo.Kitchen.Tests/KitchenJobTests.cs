using System.Net;
using System.Text;
using OblaRo.Core;
using OblaRo.Kitchen;
using static OblaRo.Kitchen.Tests.KitchenTestHost;

namespace OblaRo.Kitchen.Tests;

/// <summary>
/// Drives a real kitchen host over HTTP with the till client, the discovery responder and the
/// stored outbox.
/// </summary>
public sealed class KitchenJobTests
{
    [Fact]
    public async Task A_till_sale_reaches_the_kitchen_moves_through_its_stages_and_stays_in_history()
    {
        using var kds = new KitchenTestHost();
        using var till = kds.Till();
        // Kitchen = 1 routes a line to the Kitchen display and Bar = 1 to the Bar display.
        var burger = new DetailLine { Noline = 1, Descrip = "Burger", Qty = 1, Kitchen = 1 };
        var sale = SaleSnapshot.Create(1, 1, new TaxRates(0, 0, 0, 0, 0)) with
        {
            Lines = [burger,
                new DetailLine { Noline = 2, Descrip = "> no onions", Qty = 1, Kitchen = 1, ModifierParentId = burger.LineId },
                new DetailLine { Noline = 3, Descrip = "Fries", Qty = 2, Kitchen = 1 },
                new DetailLine { Noline = 4, Descrip = "Cola", Qty = 1, Bar = 1 }]
        };
        // One submission is made per route, here Kitchen and Bar, and a first send is never a
        // duplicate.
        foreach (var submission in KitchenProjection.FromSale(sale, "op-1", kds.StoreId, "Till 1"))
            Assert.False((await till.SubmitAsync(submission)).Duplicate);

        var tickets = await till.ListTicketsAsync();
        Assert.Equal(["Bar", "Kitchen"], tickets.Select(x => x.Route).Order(StringComparer.Ordinal));
        var ticket = tickets.Single(x => x.Route == "Kitchen");
        // The modifier line is not its own item: it becomes the note "1 × no onions" on the burger
        // it points to.
        Assert.Equal([("Burger", "1 × no onions"), ("Fries", "")], ticket.Items.Select(x => (x.Line.Name, x.Line.Notes)));
        Assert.Equal(KitchenStage.New, ticket.Stage);
        ticket = (await till.ApplyAsync(Act(ticket, KitchenActionKind.Start))).Ticket;
        Assert.Equal(KitchenStage.Preparing, ticket.Stage);
        // One prepared item of two leaves the ticket Preparing; the second one, Fries, makes it
        // Ready.
        ticket = (await till.ApplyAsync(Act(ticket, KitchenActionKind.SetItemPrepared, burger.LineId.ToString()))).Ticket;
        Assert.Equal(KitchenStage.Preparing, ticket.Stage);
        ticket = (await till.ApplyAsync(Act(ticket, KitchenActionKind.SetItemPrepared, ticket.Items[1].Line.LineId))).Ticket;
        Assert.Equal(KitchenStage.Ready, ticket.Stage);
        ticket = (await till.ApplyAsync(Act(ticket, KitchenActionKind.Deliver))).Ticket;

        // A delivered ticket leaves the default list and is only listed with includeDelivered.
        Assert.Equal("Bar", Assert.Single(await till.ListTicketsAsync()).Route);
        Assert.Equal(KitchenStage.Delivered, (await till.ListTicketsAsync(includeDelivered: true)).Single(x => x.Route == "Kitchen").Stage);
        var history = await till.ReadHistoryAsync(ticket.TicketId);
        // History is read newest first, starting with the delivery and ending with the original
        // acceptance.
        Assert.Equal(["Deliver", "SetItemPrepared", "SetItemPrepared", "Start", "Accepted"], history.Select(x => x.Outcome));
    }

    [Fact]
    public async Task Health_names_the_kitchen_store()
    {
        using var kds = new KitchenTestHost("store-9");
        using var till = kds.Till();
        Assert.Equal(new KitchenHealth("store-9", 1), await till.GetHealthAsync());
    }

    [Fact]
    public async Task Discovery_finds_the_responder_on_loopback()
    {
        using var kds = new KitchenTestHost();
        // The system picks the port; the probe socket is closed on return, so the responder can
        // bind to it.
        var port = FreeUdpPort();
        using var responder = new KitchenDiscoveryResponder(
            () => new KitchenDiscoveryInfo(kds.Endpoint, kds.StoreId, "Grill"), _ => { }, port);

        var found = await KitchenDiscovery.FindAsync(default, port);

        var display = Assert.Single(found, x => x.StoreId == kds.StoreId);
        Assert.Equal((kds.Endpoint, "Grill"), (display.Endpoint, display.DisplayName));
        // Building a client from the discovered endpoint with the host's key checks that the
        // endpoint really reaches the host.
        using var till = new KitchenHttpClient(display.Endpoint, kds.Key);
        Assert.Equal(kds.StoreId, (await till.GetHealthAsync()).StoreId);
    }

    [Fact]
    public async Task A_wrong_key_and_a_replayed_envelope_are_refused()
    {
        using var kds = new KitchenTestHost();
        // A freshly made key is not the host's, so the host cannot authenticate the request: 403,
        // and no ticket is stored.
        using var stranger = new KitchenHttpClient(kds.Endpoint, KitchenHttpClient.CreateSharedKey());
        var refused = await Assert.ThrowsAsync<KitchenRemoteException>(() => stranger.SubmitAsync(Order(kds.StoreId, "s1", "Unpaid", Line("a", "Soup"))));
        Assert.Equal((403, false), (refused.StatusCode, refused.Authenticated));
        Assert.Empty(kds.Store.ListTickets());

        // The envelope is sealed once and posted twice: the first post is accepted and the
        // identical second one is refused as a replay.
        var sealedRequest = KitchenWire.Protect(new KitchenTicketQuery(), KitchenWire.ReadKey(kds.Key), "POST " + KitchenSecurity.TicketsPath);
        using var http = new HttpClient();
        async Task<HttpStatusCode> Send() => (await http.PostAsync(kds.Endpoint + "kds/v1/tickets",
            new StringContent(sealedRequest, Encoding.UTF8, "application/json"))).StatusCode;
        Assert.Equal(HttpStatusCode.OK, await Send());
        Assert.Equal(HttpStatusCode.Forbidden, await Send());
    }

    [Fact]
    public async Task A_queued_submission_is_pumped_to_its_kitchen()
    {
        using var kds = new KitchenTestHost();
        using var till = kds.Till();
        // The till's outbox is a separate SQLite file next to the kitchen database.
        var outbox = new KitchenStore(Path.Combine(Path.GetDirectoryName(kds.DatabasePath)!, "till.sqlite"), kds.StoreId);
        outbox.Enqueue(kds.Endpoint, Order(kds.StoreId, "s1", "Paid", Line("a", "Tea")));

        // PumpAsync returns the number of queued submissions delivered.
        Assert.Equal(1, await outbox.PumpAsync(till));

        Assert.Equal("Delivered", Assert.Single(outbox.ReadDeliveryStatus()).Outcome);
        Assert.Equal("Paid", Assert.Single(kds.Store.ListTickets()).PaymentState);
    }

    [Fact]
    public async Task A_submission_refused_without_the_kitchens_own_answer_waits_to_be_sent_again()
    {
        using var kds = new KitchenTestHost();
        using var stranger = new KitchenHttpClient(kds.Endpoint, KitchenHttpClient.CreateSharedKey());
        var outbox = new KitchenStore(Path.Combine(Path.GetDirectoryName(kds.DatabasePath)!, "till.sqlite"), kds.StoreId);
        outbox.Enqueue(kds.Endpoint, Order(kds.StoreId, "s1", "Paid", Line("a", "Tea")));

        // The stranger's key gets an unauthenticated refusal, so nothing is delivered and the
        // entry stays Pending.
        Assert.Equal(0, await outbox.PumpAsync(stranger));

        Assert.Equal("Pending", Assert.Single(outbox.ReadDeliveryStatus()).Outcome);
    }

    private static int FreeUdpPort()
    {
        using var socket = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }
}
