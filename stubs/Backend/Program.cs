/*
 * STAND-IN for the app's servers: starts the backend replacement on loopback, port from the first
 * argument or 5080, and prints the codes and links it "sends" until it is stopped.
 */
using CyberShield.Backend;

Console.OutputEncoding = System.Text.Encoding.UTF8;
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
await using var server = await BackendServer.StartAsync(port, Console.WriteLine);
Console.WriteLine("backend: " + server.Url);
await Task.Delay(Timeout.Infinite);
