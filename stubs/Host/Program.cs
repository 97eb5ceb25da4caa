/*
 * STAND-IN for the MAUI platform: the headless host's entry point. Starts the app and prints its
 * first screen at once (the splash), then reads one command a line from standard input and prints
 * the screen after each (see AppHost). Unless CYBERSHIELD_BACKEND names a running backend, the
 * backend replacement is started in-process on a free loopback port and the app is pointed at it.
 */
using CyberShield.Backend;
using CyberShield.Host;

Console.OutputEncoding = System.Text.Encoding.UTF8;
await using var backend = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYBERSHIELD_BACKEND"))
    ? await BackendServer.StartAsync(0, message => Console.WriteLine(message))
    : null;
if (backend != null)
{
    Environment.SetEnvironmentVariable("CYBERSHIELD_BACKEND", backend.Url);
    Console.WriteLine("backend: " + backend.Url);
}
using var host = AppHost.Start(message => Console.WriteLine(message));
Console.WriteLine(host.Ui.Invoke(host.Show));
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    Console.WriteLine(host.Run(line));
}
