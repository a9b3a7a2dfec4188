/*
 * Holds the customer display's logical name, empty by default.
 */
namespace OblaRo.Connection;

public sealed record CustomerDisplaySettings(string LogicalName = "");
