// Stand-in for the support gateway of the remote-support agent: starts GatewayServer on loopback.
// Usage: dotnet run --project stubs/SupportGateway -- --urls http://127.0.0.1:5311
var app = OblaRo.Stubs.SupportGateway.GatewayServer.Create(args);
await app.RunAsync();
