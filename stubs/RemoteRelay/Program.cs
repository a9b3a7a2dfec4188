// Stand-in for the cloud relay of the remote-support agent: starts RelayServer on loopback.
// Usage: dotnet run --project stubs/RemoteRelay -- --urls http://127.0.0.1:5310
var app = OblaRo.Stubs.RemoteRelay.RelayServer.Create(args);
await app.RunAsync();
