/*
 * Holds an overall enabled flag plus tip and pre-authorization switches.
 */
namespace OblaRo.Connection;

public sealed record JalreraTipAuthorizationSettings(
    bool Enabled,
    bool TipAuthorization,
    bool PreAuthorization);
