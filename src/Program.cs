/*
 * Starts the host. One instance runs per user: the first owns a named pipe and hands each line it
 * receives to App.OnForwarded on the window thread, and a later start sends its launch down that
 * pipe as one line and exits. "--quit" asks the running instance to quit and starts nothing.
 */
using System.IO.Pipes;

namespace TithiPatro;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Launch launch = Launch.From(args);
        bool quit = args.Contains("--quit");
        string name = "TithiPatro." + Environment.UserName;
        NamedPipeServerStream server;
        try
        {
            server = new(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.FirstPipeInstance | PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The pipe is taken, so an instance is running: it gets this launch instead.
            using NamedPipeClientStream client = new(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(5000);
            using StreamWriter writer = new(client);
            writer.WriteLine(quit ? "quit" : launch.Path is { } path ? $"open\t{(launch.Reminder ? "1" : "0")}\t{path}" : "show");
            return;
        }
        if (quit) return;
        _ = Task.Run(async () =>
        {
            using StreamReader reader = new(server, leaveOpen: true);
            while (true)
            {
                await server.WaitForConnectionAsync();
                string? line = await reader.ReadLineAsync();
                reader.DiscardBufferedData();
                server.Disconnect();
                if (line is not null) Ui.Post(() => App.OnForwarded(line));
            }
        });
        App.Run(launch);
    }
}
