using System.Net;
using System.Net.Sockets;

namespace OblaRo.Connection.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own freshly created databases
/// seeded by Store.
/// </summary>
public sealed class ConnectionAndSignInTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    public async Task InitializeAsync() { await databases.InitializeAsync(); await Store.SeedAsync(databases); }
    public Task DisposeAsync() => databases.DisposeAsync();

    /// <summary>
    /// Binds an ephemeral loopback port and releases it at once, so nothing is listening on the
    /// returned port when the test connects.
    /// </summary>
    static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Health_check_reports_an_unreachable_server()
    {
        // Same database path as Main, but on a port with no server, so only the connection itself
        // can fail.
        var target = new FirebirdTarget("DB", new FirebirdAddress("127.0.0.1", ClosedPort(), databases.Main.Database), true);
        var health = await new ConnectionHealthChecker().CheckAsync([target]);
        Assert.True(health.CanConfigure);
        Assert.Equal("Server connection failed. Open Connection settings.", health.Message);
    }

    [Fact]
    public async Task Health_check_reports_a_reachable_server_and_a_working_database()
    {
        var target = new FirebirdTarget("DB", databases.Main, true);
        // Without credentials the server only has to answer. With credentials the database is also
        // opened, and both checks pass here.
        var reachable = await new ConnectionHealthChecker().CheckAsync([target]);
        Assert.False(reachable.CanConfigure);
        var verified = await new ConnectionHealthChecker().CheckAsync([target], databases.Credentials);
        Assert.False(verified.CanConfigure);
        Assert.Equal("Working connections available", verified.Message);
    }

    [Fact]
    public async Task Health_check_with_a_wrong_password_asks_for_settings()
    {
        // The server is reachable but sign-in is rejected. That still counts as a configuration
        // problem, not as a working connection.
        var health = await new ConnectionHealthChecker().CheckAsync([new FirebirdTarget("DB", databases.Main, true)],
            new FirebirdSessionCredentials(FirebirdDatabases.User, "not-the-password"));
        Assert.True(health.CanConfigure);
    }

    [Theory]
    [InlineData("1234", true)]
    [InlineData("001234", true)]   // leading zeroes do not count
    [InlineData("4321", false)]
    [InlineData("12a4", false)]    // only digits reach the database
    [InlineData("", false)]
    public async Task Cashier_signs_in_by_clock_code(string code, bool signedIn)
    {
        // Sign-in resolves the clock code against EMPLOYEE in the main database.
        var signIn = new EmployeeSignIn(new FirebirdEmployeeLookup(databases.Main, databases.Credentials));
        var cashier = await signIn.AuthenticateAsync(code);
        Assert.Equal(signedIn, cashier is not null);
        // The cashier id is checked only for codes expected to match. Every other code must yield
        // null.
        if (signedIn) Assert.Equal(Store.Cashier, cashier!.Id);
    }

    [Fact]
    public async Task A_code_shared_by_two_employees_signs_no_one_in()
    {
        // BOB's '01234' equals the cashier's 1234 once leading zeroes are ignored. The ambiguous
        // code must refuse both employees rather than pick one.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO EMPLOYEE(ID,DESCRIP,PWD,POS,OCCUPATION) VALUES(8,'BOB','01234',1,1)");
        var signIn = new EmployeeSignIn(new FirebirdEmployeeLookup(databases.Main, databases.Credentials));
        Assert.Null(await signIn.AuthenticateAsync("1234"));
    }

    [Fact]
    public async Task An_employee_with_a_blank_code_is_not_signed_in_by_zeroes()
    {
        // A blank PWD and "00" are both empty once zeroes are dropped. A blank stored code must
        // never match.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO EMPLOYEE(ID,DESCRIP,PWD,POS,OCCUPATION) VALUES(8,'BOB','',1,1)");
        var signIn = new EmployeeSignIn(new FirebirdEmployeeLookup(databases.Main, databases.Credentials));
        Assert.Null(await signIn.AuthenticateAsync("00"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task With_no_POS_employee_USER_gets_key_123_once(bool userRowExists)
    {
        // Setting POS=0 for everyone leaves no employee who may use the POS, which is the state
        // that asks for access recovery.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE EMPLOYEE SET POS=0");
        // The padded ' user ' row checks that an existing USER row is reused (id 40) instead of a
        // second one being inserted.
        if (userRowExists) await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO EMPLOYEE(ID,DESCRIP,PWD,POS) VALUES(40,' user ','999',0)");
        var bootstrap = new FirebirdEmployeeBootstrap(databases.Main, databases.Credentials);
        Assert.True(await bootstrap.NeedsAccessRecoveryAsync(default));

        var created = await bootstrap.CreateDefaultAsync(default);

        // Without a USER row, the new employee takes the next id after the seeded cashier.
        Assert.Equal(userRowExists ? 40 : Store.Cashier + 1, created!.Id);
        Assert.Equal(created.Id, (await new EmployeeSignIn(new FirebirdEmployeeLookup(databases.Main, databases.Credentials)).AuthenticateAsync("123"))!.Id);
        // Two rows in both cases: the seeded cashier plus exactly one USER row, whether reused or
        // inserted.
        Assert.Equal(2, Convert.ToInt32(await FirebirdDatabases.ScalarAsync(databases.Main, "SELECT COUNT(*) FROM EMPLOYEE")));
        Assert.False(await bootstrap.NeedsAccessRecoveryAsync(default));
        // Once a POS employee exists, a second call creates nothing and returns null.
        Assert.Null(await bootstrap.CreateDefaultAsync(default));
    }

    [Fact]
    public async Task The_time_clock_reads_the_employee_and_the_open_entry()
    {
        // SEQ=3 on the employee is what the card reports as Sequence.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE EMPLOYEE SET SEQ=3 WHERE ID=@p0", Store.Cashier);
        // TIMEIN is stored as 12-hour text. It is read back as 14:05:09 on DATEIN, and with no
        // clock-out the entry stays open.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO CLOCKTIME(ID,EMPLOYEE,NAME,DATEIN,TIMEIN) VALUES(3,@p0,'ANA',@p1,'2:05:09 PM')", Store.Cashier, DateTime.Today);

        var gateway = Store.Gateway(databases);
        var card = await gateway.ReadEmployeeClockAsync(Store.CashierCode, default);

        Assert.Equal((Store.Cashier, "ANA", 3), (card.EmployeeId, card.Name, card.Sequence));
        Assert.Equal((DateTime.Today.AddHours(14).AddMinutes(5).AddSeconds(9), (DateTime?)null), (card.Current!.ClockIn, card.Current.ClockOut));
        // A station with the fingerprint reader on reads the same card for the matched employee.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE STATION SET OFFBOFFICE=1 WHERE ID=@p0", Store.Station);
        // The fingerprint row uses the employee id as its own id. The template bytes only need to
        // exist.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO FINGERP(ID,EMPLOYEE,TEMPLATE) VALUES(@p0,@p0,@p1)", Store.Cashier, new byte[] { 1, 2, 3 });
        Assert.Equal(card, await gateway.ReadEmployeeClockByFingerprintAsync(Store.Cashier, Store.Station, default));
    }

    [Theory]
    [InlineData("777", true)]
    [InlineData(" 777 ", true)]   // the entered code is trimmed
    [InlineData("778", false)]
    [InlineData("", false)]       // a blank code is never compared
    public async Task A_manager_code_authorizes_its_operation(string code, bool authorized)
    {
        // OP1 of PWDPOS row 1 holds the code that authorizes CancelSale.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE PWDPOS SET OP1='777' WHERE ID=1");
        var catalog = Store.Catalog(databases);
        Assert.Equal(authorized, await catalog.AuthorizeAsync(PosOperation.CancelSale, code));
    }

    [Fact]
    public async Task Operations_without_an_arm_read_the_column_of_their_code_or_none()
    {
        // Position 3 is the cashier and position 1 the manager. Only the cashier is asked for the
        // EmployeeClock code.
        const int cashier = 3, manager = 1;
        var catalog = Store.Catalog(databases);
        // OP33 holds the EmployeeClock code. PWDMASTER holds the master password tried for
        // RestaurantOrder.
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE PWDPOS SET OP33='555' WHERE ID=1");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO PWDMASTER(PWD) VALUES('999')");
        Assert.True(await catalog.RequiresCodeAsync(PosOperation.EmployeeClock, cashier));
        Assert.True(await catalog.AuthorizeAsync(PosOperation.EmployeeClock, "555"));
        Assert.False(await catalog.RequiresCodeAsync(PosOperation.EmployeeClock, manager));
        // A restaurant order has no switch: no code is asked, and only the master password authorizes it.
        Assert.False(await catalog.RequiresCodeAsync(PosOperation.RestaurantOrder, cashier));
        Assert.False(await catalog.AuthorizeAsync(PosOperation.RestaurantOrder, "555"));
        Assert.True(await catalog.AuthorizeAsync(PosOperation.RestaurantOrder, "999"));
    }
}
