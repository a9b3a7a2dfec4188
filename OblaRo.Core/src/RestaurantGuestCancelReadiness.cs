namespace OblaRo.Core;

/// <summary>Result of checking whether a Guest part can be cancelled.</summary>
public sealed record RestaurantGuestCancelReadiness(bool CanCancel, string Reason);
