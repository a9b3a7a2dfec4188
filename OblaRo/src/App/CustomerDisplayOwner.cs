/*
 * Keeps one customer-display client per MAUI window, tied to the page that last attached and to a
 * route string built from the directory, printer, through-printer flag and store name. Attach
 * reuses the client while the route is unchanged and the client has not completed; otherwise it
 * stops the old client and creates a new one. ShowLogin and ShowClosed publish a closed screen,
 * then release the client in the background once the display confirms it or 15 seconds pass. A
 * generation counter, bumped by attach, disable and close, lets that background release see that a
 * newer call has taken over. Destroying the window stops the client, and any later Attach throws.
 */
using Microsoft.Maui.Controls;
using OblaRo.Connection;
using OblaRo.Core;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OblaRo.App;

internal sealed class CustomerDisplayOwner
{
    // One display owner per MAUI Window; a second Window gets its own.
    private static readonly ConditionalWeakTable<Window, CustomerDisplayOwner> owners = new();
    private CustomerDisplayClient? client;
    /// <summary>
    /// Held weakly so the owner does not keep a page alive; IsCurrentPage compares it by reference.
    /// </summary>
    private WeakReference<object>? page;
    private string? route;
    /// <summary>
    /// Route whose closed screen was last published. ShowLogin skips republishing when the same
    /// route returns, and every Attach clears it.
    /// </summary>
    private string? closedRoute;
    /// <summary>
    /// Incremented by Attach, Disable and CloseAndRelease so that a pending release can tell it is
    /// stale.
    /// </summary>
    private int generation;
    private bool destroyed;

    private CustomerDisplayOwner(Window window)
    {
        window.Destroying += (_, _) =>
        {
            destroyed = true;
            client?.Stop();
            client = null;
            page = null;
        };
    }

    internal static CustomerDisplayOwner For(Window window) =>
        owners.GetValue(window, static w => new CustomerDisplayOwner(w));

    internal CustomerDisplayClient Attach(object current, string directory, string printer,
        bool throughPrinter, string storeName)
    {
        if (destroyed)
            throw new InvalidOperationException("The checkout window has closed.");
        // Newline-joined key made of the directory, the printer, True or False, and the store
        // name. A change in any part forces a new client.
        string nextRoute = directory + "\n" + printer + "\n" + throughPrinter + "\n" + storeName;
        generation++;
        closedRoute = null;
        // A client whose Completion has finished is replaced even when the route is unchanged.
        if (client is not null && (route != nextRoute || client.Completion.IsCompleted))
        {
            client.Stop();
            client = null;
        }
        route = nextRoute;
        page = new WeakReference<object>(current);
        // When no reusable client remains, a new one is created for the helper executable under
        // Devices/CustomerDisplay in the app folder.
        return client ??= new CustomerDisplayClient(
            Path.Combine(AppContext.BaseDirectory, "Devices", "CustomerDisplay",
                "OblaRo.CustomerDisplay.exe"),
            directory, printer, throughPrinter,
            storeName: storeName);
    }

    internal void ShowLogin(object current, string directory,
        CustomerDisplayStationSettings settings)
    {
        if (!settings.Enabled)
        {
            Disable();
            return;
        }
        string nextRoute = directory + "\n" + settings.PrinterName + "\n"
            + settings.ThroughPrinter + "\n" + settings.Company;
        // Same route as the last closed screen: only the page is updated, with no new client and
        // no publish, so the closed screen stays up.
        if (closedRoute == nextRoute)
        {
            page = new WeakReference<object>(current);
            return;
        }
        CustomerDisplayClient display = Attach(current, directory,
            settings.PrinterName, settings.ThroughPrinter, settings.Company);
        // At login the closed screen is published immediately, and the client is let go once it is
        // confirmed.
        CloseAndRelease(display, settings.Company);
    }

    internal void Disable()
    {
        generation++;
        client?.Stop();
        client = null;
        page = null;
        route = closedRoute = null;
    }

    /// <summary>
    /// Saves on a thread-pool task and swallows any failure, so callers neither wait for the save
    /// nor see its errors.
    /// </summary>
    internal static void Remember(string directory, CustomerDisplayStationSettings settings) =>
        Task.Run(() =>
        {
            try { CustomerDisplayClient.SaveStationSettings(directory, settings); }
            catch (Exception) { }
        });

    private bool IsCurrentPage(object current) =>
        page is not null && page.TryGetTarget(out object? target) && ReferenceEquals(target, current);

    // Shows the closed screen so the previous cashier, total or payment
    // is not left on the display.
    internal void ShowClosed(object current, string store)
    {
        // Only the page that last attached may close the display; calls from stale pages are
        // ignored.
        if (!IsCurrentPage(current)) return;
        // Cleared first, so a second call from the same page does nothing.
        page = null;
        try
        {
            CustomerDisplayClient? display = client;
            if (display is not null)
                CloseAndRelease(display, store);
        }
        catch (Exception) { }
    }

    private void CloseAndRelease(CustomerDisplayClient display, string company)
    {
        // Recorded before the generation bump so that ShowLogin can recognise this route later.
        closedRoute = route;
        int version = ++generation;
        DateTimeOffset started = DateTimeOffset.UtcNow;
        display.Publish(CustomerDisplayView.GraphicClosed(company));
        _ = StopAfterGraphicStateAsync();

        // Wait up to 15 seconds for the display to confirm the closed screen,
        // then release it unless a newer attach has taken over.
        async Task StopAfterGraphicStateAsync()
        {
            bool confirmed = false;
            try
            {
                // Polls every 100 ms, which is about 150 checks at most. Polling ends early if the
                // window is destroyed, the generation changes or the client is swapped.
                while (!destroyed && version == generation && ReferenceEquals(client, display)
                    && DateTimeOffset.UtcNow - started < TimeSpan.FromSeconds(15))
                {
                    CustomerDisplayState state = display.State;
                    // Confirmation needs an Active state, a positive confirmed count and a time
                    // later than the publish, so a state reported before the publish does not
                    // count.
                    if (state.State == "Active" && state.Confirmed > 0 && state.At > started)
                    {
                        confirmed = true;
                        break;
                    }
                    if (state.HasError)
                        break;
                    await Task.Delay(100);
                }
            }
            finally
            {
                // Releases the client only if nothing newer took over. An unconfirmed close also
                // clears closedRoute, so the next login publishes again.
                if (version == generation && ReferenceEquals(client, display))
                {
                    client = null;
                    if (!confirmed)
                        closedRoute = null;
                    display.Stop();
                }
            }
        }
    }

    internal void Forget(object current, CustomerDisplayClient prior)
    {
        // Drops the reference without stopping the client, and only when both the caller's page
        // and the given client are still current.
        if (IsCurrentPage(current) && ReferenceEquals(client, prior))
            client = null;
    }
}
