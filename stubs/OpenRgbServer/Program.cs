// Stand-in for an OpenRGB SDK server (OpenRGB itself is not available here). It serves one made-up
// LED strip with a resizable zone and one made-up keyboard with a matrix zone over the SDK's TCP
// protocol, and prints what clients send it.
// Usage: OpenRgbServer [--server-port 6742] [--version 4] [--silent-version]
using OpenRgbStub;

int port = 6742;
uint version = 4;
var answerVersion = true;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--server-port" or "--port": port = int.Parse(args[++i]); break;
        case "--version": version = uint.Parse(args[++i]); break;
        case "--silent-version": answerVersion = false; break;
    }
}
using var server = new StubServer(port, version, answerVersion, Console.WriteLine);
Console.WriteLine($"OpenRGB stand-in listening on 127.0.0.1:{server.Port} (protocol {version})");
await Task.Delay(Timeout.Infinite);
