namespace OblaRo.Connection;

/// <summary>Fields shared by POS and customer-screen cashier rendering.</summary>
public sealed record CashierIdentity(int Id, string Name, int Occupation);
