// Small stand-in for OpenAI's image-edits endpoint (POST /v1/images/edits), used for tests and
// local runs; no model is run. Usage: OpenAiImageEdits <port>   (0 picks a free port)
using OpenAiImageEdits;

if (args.Length < 1 || !int.TryParse(args[0], out var port) || port < 0 || port > 65535)
{
    Console.Error.WriteLine("usage: OpenAiImageEdits <port>");
    return 2;
}

using var server = new OpenAiImageEditsServer();
server.Start(port);
Console.WriteLine($"OpenAI image-edits stand-in listening on {server.Endpoint} (Ctrl+C to stop)");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
return 0;
