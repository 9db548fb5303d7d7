/*
 * Serves one sensor source to named-pipe clients, one pipe instance per client. AcceptAsync
 * creates an instance, waits for a client, hands it to Serve on its own task and loops. Serve
 * reads request frames one by one and writes back what Handle returns, in the same order. Handle
 * runs under a lock on the source, so requests from several clients reach it one at a time. Start
 * must be called before anything connects; Dispose cancels the shared token, which ends the accept
 * loop and each Serve loop.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using MyRGB.Core.Sensors;

namespace MyRGB.Sensors;

/// <summary>
/// Serves one sensor source over <see cref="SensorPipe"/> frames to any number of clients. Ops:
/// "hello" (version), "read" (readings and fans), "set" (fan id, percent), "reset" (fan id). The
/// source is used under a lock, since a source is single-threaded.
/// </summary>
public sealed class SensorPipeServer(ISensorSource source, string pipeName, string[] allowedIdentities) : IDisposable
{
    public static string Version { get; } = typeof(SensorPipeServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private readonly CancellationTokenSource _cts = new();
    private Task _accept = Task.CompletedTask;

    /// <summary>
    /// Runs the accept loop on the thread pool; Dispose waits on this task.
    /// </summary>
    public void Start() => _accept = Task.Run(AcceptAsync);

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A server stream serves one client, so each connection gets a fresh instance;
            // MaxAllowedServerInstances lets several be open at once.
            var pipe = Create();
            try { await pipe.WaitForConnectionAsync(_cts.Token); }
            catch
            {
                await pipe.DisposeAsync();
                if (_cts.IsCancellationRequested) return;
                continue;
            }
            // Not awaited, so the loop can accept the next client at once; Serve owns the pipe and
            // disposes it.
            _ = Task.Run(() => Serve(pipe));
        }
    }

    /// <summary>On Windows the pipe admits only this user and the allowed identities.</summary>
    private NamedPipeServerStream Create()
    {
        // Outside Windows the pipe gets no access rules.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        // The running user gets full control, each allowed identity read and write, and no one
        // else gets a rule.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        foreach (var identity in allowedIdentities)
            security.AddAccessRule(new PipeAccessRule(new NTAccount(identity), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Zero buffer sizes leave buffering to the system defaults.
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private void Serve(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                while (!_cts.IsCancellationRequested && pipe.IsConnected)
                {
                    SensorPipe.Request? request;
                    try { request = SensorPipe.ReadFrame<SensorPipe.Request>(pipe, _cts.Token); }
                    catch (JsonException ex)
                    {
                        // The frame was whole, so the stream is still in step: refuse it and go on.
                        SensorPipe.WriteFrame(pipe, new SensorPipe.Response { Error = "Bad request: " + ex.Message });
                        continue;
                    }
                    // A null frame means the client closed its end; returning disposes the pipe.
                    if (request is null) return;
                    SensorPipe.WriteFrame(pipe, Handle(request));
                }
            }
            catch (IOException ex) when (pipe.IsConnected)
            {
                // A bad length leaves the stream out of step: answer once, then drop this client.
                try { SensorPipe.WriteFrame(pipe, new SensorPipe.Response { Error = ex.Message }); } catch (IOException) { }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    private SensorPipe.Response Handle(SensorPipe.Request request)
    {
        // Every Serve task locks the same source object, so reads and fan changes never overlap.
        lock (source)
        {
            try
            {
                switch (request.Op)
                {
                    case "hello":
                        return new() { Ok = true, Version = Version };
                    case "read":
                        // Readings and fans are read inside one lock, so the fans in the reply
                        // match that read.
                        var readings = source.Read();
                        return new()
                        {
                            Ok = true,
                            Readings = readings.Select(r => new SensorPipe.ReadingDto(r.Id, r.Category, r.Hardware, r.Name, r.Kind, r.Value, r.Key)).ToList(),
                            Fans = source.Fans.Select(f => new SensorPipe.FanDto(f.Id, f.Name, f.GuardKey, f.Rpm, f.Percent)).ToList(),
                        };
                    case "set" or "reset":
                        var fan = source.Fans.FirstOrDefault(f => f.Id == request.Id);
                        if (fan is null) return new() { Error = $"No fan '{request.Id}'" };
                        // A reset ignores Value, while a set needs one: a request with op "set"
                        // and an id but no value is answered "No value" and the fan is left as it
                        // was.
                        if (request.Op == "reset") fan.Reset();
                        else if (request.Value is { } percent) fan.Set(percent);
                        else return new() { Error = "No value" };
                        return new() { Ok = true };
                    default:
                        return new() { Error = $"Unknown op '{request.Op}'" };
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failing source is reported to that client as an Error reply without Ok, and
                // the serving loop goes on.
                return new() { Error = ex.Message };
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most two seconds for the accept loop to stop; Serve tasks are not waited for.
        try { _accept.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
