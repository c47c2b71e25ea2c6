/*
 * Stand-in for the servers the TorteTec client talks to, on loopback only: the relay, the broker,
 * the Calsaza ID sign-in service and one simulated remote computer. `dotnet run --project
 * stubs/CalsazaStub` listens on http://127.0.0.1:5080 and https://127.0.0.1:5443 unless --urls says
 * otherwise; --consent approve|view|refuse and --frames N set how the simulated computer answers.
 */
await CalsazaStub.StubServer.Create(args).RunAsync();
