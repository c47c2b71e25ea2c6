/*
 * Stand-in for the servers the TorteTec client talks to, on loopback only: the relay for now.
 * `dotnet run --project stubs/CalsazaStub` listens on http://127.0.0.1:5080 unless --urls says
 * otherwise.
 */
await CalsazaStub.StubServer.Create(args).RunAsync();
