/*
 * STAND-IN for the MAUI platform: the headless host's entry point. Starts the app, then reads one
 * command a line from standard input and prints the screen after each (see AppHost).
 */
using CyberShield.Host;

Console.OutputEncoding = System.Text.Encoding.UTF8;
using var host = AppHost.Start(message => Console.WriteLine(message));
Console.WriteLine(host.Run("show"));
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    Console.WriteLine(host.Run(line));
}
