/*
 * Maps item classification codes to BackOffice catalog entities and checks whether a signed-in
 * supervisor session may maintain them. A session's Allows call resolves the code through the
 * definitions table and compares the required permission with the session's granted list. The
 * records describe a write request, its result and the service's reported capabilities, and the
 * exception class carries maintenance failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record CatalogMaintenanceDefinition(string Field, string Entity, int SchemaVersion, string Permission, string Title, bool AutoAssignSourceKey = true);
public static class CatalogMaintenanceDefinitions
{
    /// <summary>
    /// Matches Field by exact ordinal equality and takes the first hit, so "FAMILY" resolves to the
    /// "groups" entity with permission "inventory.groups"; any code not in the table throws
    /// ArgumentException.
    /// </summary>
    public static CatalogMaintenanceDefinition Require(string field) => All.FirstOrDefault(x=>x.Field==field) ?? throw new ArgumentException("This item classification has no supported BackOffice maintenance.");
    /// <summary>
    /// Only the MIX entry turns off AutoAssignSourceKey; every other entry keeps the default true.
    /// </summary>
    public static IReadOnlyList<CatalogMaintenanceDefinition> All { get; } = Array.AsReadOnly(new[]
    {
        new CatalogMaintenanceDefinition("DPTO","departments",2,"inventory.departments","Department"),
        new CatalogMaintenanceDefinition("SECTION","sections",2,"inventory.sections","Section"),
        new CatalogMaintenanceDefinition("CATEGORY","categories",2,"inventory.categories","Category"),
        new CatalogMaintenanceDefinition("FAMILY","groups",2,"inventory.groups","Group"),
        new CatalogMaintenanceDefinition("SELECTION","divisions",2,"inventory.divisions","Division"),
        new CatalogMaintenanceDefinition("VENDOR","vendors",2,"purchasing.vendors","Vendor"),
        new CatalogMaintenanceDefinition("ADDPLUSTAX","tare_weights",1,"inventory.tare_weight","Tare weight"),
        new CatalogMaintenanceDefinition("KDS","container_deposits",1,"inventory.container_deposits","Container deposit"),
        new CatalogMaintenanceDefinition("MIX","mix_matches",2,"inventory.mix_match","Mix & Match",false)
    });
}
public sealed class CatalogMaintenanceSession
{
    /// <summary>
    /// Permissions are copied into a new read-only array, so later changes to the caller's list do
    /// not alter the session.
    /// </summary>
    public CatalogMaintenanceSession(string organizationId,string storeId,string accessToken,IReadOnlyList<string> permissions,DateTimeOffset expiresUtc,string endpoint,string databaseIdentity){OrganizationId=organizationId;StoreId=storeId;AccessToken=accessToken;Permissions=Array.AsReadOnly(permissions.ToArray());ExpiresUtc=expiresUtc;Endpoint=endpoint;DatabaseIdentity=databaseIdentity;}
    public string OrganizationId{get;}public string StoreId{get;}
    /// <summary>
    /// Excluded from System.Text.Json serialization so the token is not written out with the rest
    /// of the session.
    /// </summary>
    [JsonIgnore]public string AccessToken{get;}      
    public IReadOnlyList<string> Permissions{get;}public DateTimeOffset ExpiresUtc{get;}public string Endpoint{get;}public string DatabaseIdentity{get;}
    /// <summary>
    /// Because &amp;&amp; short-circuits, an expired session returns false without calling Require,
    /// so an unknown field throws only while the session is still valid. The permission match is
    /// case-sensitive.
    /// </summary>
    public bool Allows(string field)=>ExpiresUtc>DateTimeOffset.UtcNow && Permissions.Contains(CatalogMaintenanceDefinitions.Require(field).Permission,StringComparer.Ordinal);
    /// <summary>
    /// Fixed text keeps the token and identifiers out of any string formatting of the session.
    /// </summary>
    public override string ToString()=>"BackOffice catalog supervisor session";
}
public sealed record CatalogMaintenanceResult(bool Confirmed,int? AssignedId,string Message,bool RequiresReview=false,bool? ReplicationConfirmed=null);
/// <summary>
/// Deriving from IOException means existing IOException handlers also catch it.
/// </summary>
public sealed class CatalogMaintenanceException(string message) : System.IO.IOException(message);
public sealed record CatalogMaintenanceCapabilities(bool ServiceAvailable,bool SetupCompleted,bool PrimaryServer,int? ContractVersion,string Message)
{
    /// <summary>
    /// These four flags read false whatever values the constructor receives.
    /// </summary>
    public bool EffectiveIdentityVerified=>false; public bool IdempotentWrites=>false; public bool ReplicationAcknowledged=>false; public bool SavingAvailable=>false;
}
public sealed record CatalogMaintenanceWrite([property:JsonPropertyName("organizationId")]string OrganizationId,[property:JsonPropertyName("storeId")]string StoreId,[property:JsonPropertyName("entity")]string Entity,[property:JsonPropertyName("action")]string Action,[property:JsonPropertyName("recordId")]string RecordId,[property:JsonPropertyName("payloadJson")]string PayloadJson,[property:JsonPropertyName("autoAssignSourceKey")]bool AutoAssignSourceKey,[property:JsonPropertyName("isNew")]bool IsNew);
