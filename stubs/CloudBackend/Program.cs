// Stand-in for MyRGB's cloud backend (a Supabase project: auth plus the REST tables the app calls),
// in memory on loopback. Point the app at it with MYRGB_SUPABASE_URL and MYRGB_SUPABASE_KEY.
// Usage: CloudBackend [--port 54321] [--key local-key]
using CloudStub;

var port = 54321;
var key = "local-key";
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--key") key = args[++i];
}
using var backend = new CloudBackendServer(port, key, Console.WriteLine);
Console.WriteLine($"Cloud stand-in on {backend.Url} (key {key})");
Console.WriteLine($"  export MYRGB_SUPABASE_URL={backend.Url} MYRGB_SUPABASE_KEY={key}");
await Task.Delay(Timeout.Infinite);
