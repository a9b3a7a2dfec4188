namespace OblaRo.Core;
/// <summary>
/// Pairs a prepared configuration draft with the database user name it was built for.
/// </summary>
public sealed record PreparedInstallation(JaltaVikDraft Configuration,string DatabaseUser);
