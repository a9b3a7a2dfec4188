namespace OblaRo.Kitchen;

/// <summary>
/// Request paths of the kitchen protocol. Each request is sealed for "POST " + path and each reply
/// for "RESPONSE " + path + " " + the request's nonce, as KitchenHttpClient does.
/// </summary>
public static class KitchenSecurity
{
    public const string SubmissionsPath = "/kds/v1/submissions";
    public const string TicketsPath = "/kds/v1/tickets";
    public const string ApplyPath = "/kds/v1/actions";
    public const string HistoryPath = "/kds/v1/history";
    public const string HealthPath = "/kds/v1/health";
}
