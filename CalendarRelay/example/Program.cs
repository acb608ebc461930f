using System.Security.Cryptography;
using CalendarRelay;

// Does the Helper's part where the Helper cannot run: a key, a fetcher, a backup store and the relay.
// Arguments: [KEY (64 hex digits)] [BACKUP.json]; without a key, a random one is made as the Helper does.
var key = args.Length > 0 ? args[0] : Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
var backups = new ConfigurationBackup();
if (args.Length > 1) backups.SelectDestination(args[1]);
using var fetcher = new CalendarFetcher();
var server = new RelayServer(key, fetcher.FetchAsync, RelayServer.Port, backups);
await server.StartAsync();
Console.WriteLine($"Relay listening on http://127.0.0.1:{RelayServer.Port}");
Console.WriteLine($"Connection key: {key}");
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
await server.DisposeAsync();
