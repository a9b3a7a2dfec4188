/*
 * Validates server-side online payment setup metadata read from JSON against an expected store,
 * then compares it with a local setup snapshot to produce a status string. Read either builds a
 * record, returns null when the association is not yet verified, or throws InvalidDataException.
 * Compare is then called on that record with a RestaurantNmiSetupSnapshot. The split records carry
 * payment split attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace OblaRo.Core;

public sealed record RestaurantNmiServerMetadata(
    string MarketStoreId,
    Guid AssociationId,
    Guid AssociationRevision,
    int SetupId,
    string Revision,
    string Gateway,
    string Environment,
    string CredentialState,
    bool SandboxAccountVerified)
{
    public static RestaurantNmiServerMetadata? Read(JsonElement value, string expectedStore)
    {
        // Store identities are compared as parsed GUIDs, so letter case in the two strings does
        // not matter. JsonElement.GetProperty throws if a property is absent.
        if (value.GetProperty("format").GetInt32() != 1 ||
            (value.GetProperty("livePaymentsEnabled").GetBoolean() ||
             MarketCanonicalId(value.GetProperty("marketStoreId").GetString()) != MarketCanonicalId(expectedStore)))
            throw new InvalidDataException("Online configuration belongs to another store or environment.");
        // This null result is the only outcome of Read that is neither a record nor an exception.
        if (value.GetProperty("associationState").GetString() == "association_not_verified") return null;
        if (value.GetProperty("associationState").GetString() != "verified" ||
            value.GetProperty("environment").GetString() != "SANDBOX")
            throw new InvalidDataException("The test configuration association is not verified.");
        string revision = value.GetProperty("nmiRevision").GetString() ?? "";
        // The revision must parse as a non-empty GUID, but the original string is what gets
        // stored, which is why Compare matches revisions case-insensitively.
        _ = MarketCanonicalId(revision);
        int setupId = value.GetProperty("setupId").GetInt32();
        string gateway = value.GetProperty("gateway").GetString() ?? "";
        string credential = value.GetProperty("credentialState").GetString() ?? "";
        // Each of the three gateway and credential values must match exactly, and a setup id of 0
        // or below is rejected.
        if (setupId < 1 || (gateway != "https://cygnuspay.transactiongateway.com" && gateway != "https://sandbox.nmi.com" &&
                            gateway != "https://secure.nmi.com") ||
            (credential != "configured" && credential != "missing" && credential != "unknown"))
            throw new InvalidDataException("Online configuration metadata is invalid.");
        // The store field keeps the caller's expectedStore string as passed. Environment is fixed
        // because the check above already allows only SANDBOX.
        return new RestaurantNmiServerMetadata(
            expectedStore,
            MarketCanonicalId(value.GetProperty("associationId").GetString()),
            MarketCanonicalId(value.GetProperty("associationRevision").GetString()),
            setupId,
            revision,
            gateway,
            "SANDBOX",
            credential,
            value.GetProperty("sandboxAccountVerified").GetBoolean());
    }

    internal static Guid MarketCanonicalId(string? value)
    {
        // Format "D" accepts only the hyphenated 8-4-4-4-12 form, so braced or unhyphenated text
        // is rejected.
        if (!Guid.TryParseExact(value, "D", out Guid id) || id == Guid.Empty)
            throw new InvalidDataException("Online configuration identity is not verified.");
        return id;
    }

    /// <summary>
    /// The first failing check sets the result. For example, local SetupId 5 against server 7
    /// returns setup_revision_mismatch even when CredentialState is "missing".
    /// </summary>
    public string Compare(RestaurantNmiSetupSnapshot local) =>
        !local.SchemaReady ? "local_setup_unavailable" :
        !local.HasValidTestMetadata ? "local_setup_invalid" :
        local.SetupId != SetupId || !string.Equals(local.Revision, Revision, StringComparison.OrdinalIgnoreCase) ||
        local.Gateway != Gateway || local.Environment != Environment ? "setup_revision_mismatch" :
        CredentialState != "configured" || !SandboxAccountVerified ? "test_account_not_verified" :
        "received_revision_matches";
}

public sealed record RestaurantNmiSetupSnapshot(
    bool SchemaReady, int? SetupId, string Environment, string Gateway, string Revision)
{
    /// <summary>
    /// Applies the same setup id, revision and gateway rules as Read, plus SchemaReady and a
    /// SANDBOX environment.
    /// </summary>
    public bool HasValidTestMetadata => SchemaReady && SetupId is > 0 && Environment == "SANDBOX" &&
                                      Guid.TryParseExact(Revision, "D", out Guid id) && id != Guid.Empty &&
                                      Gateway is "https://cygnuspay.transactiongateway.com" or "https://sandbox.nmi.com" or "https://secure.nmi.com";
    public string AssociationState => "association_not_verified";
    public string OriginatingServerCredentialState => "unknown";
    public bool LivePaymentsEnabled => false;
}

public sealed record RestaurantPaymentSplit(
    Guid Id, int Parts, int Selected, IReadOnlyList<RestaurantSplitAttempt> Attempts);

public sealed record RestaurantSplitAttempt(
    Guid OperationId, int Ticket, TenderKind Kind, decimal Quote, decimal Weight,
    decimal? CashReceived = null);
