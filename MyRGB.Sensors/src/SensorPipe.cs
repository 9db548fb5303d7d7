using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using MyRGB.Core.Sensors;

namespace MyRGB.Sensors;

/// <summary>
/// The wire contract between the user process and the sensor broker. One
/// place defines the protocol so the two ends cannot drift apart. Every
/// frame is a 4-byte little-endian length followed by a compact JSON object.
///
/// The records flatten and rename the <see cref="SensorReading"/>/<see cref="IFanChannel"/>
/// fields into short keys to keep the frames small.
/// </summary>
public static class SensorPipe
{
    /// <summary>Fixed, because the broker finds it without the user telling it.</summary>
    public const string PipeName = "MyRGB.Sensors";

    /// <summary>
    /// Null fields are dropped from the output, so optional Request and DTO fields cost nothing on
    /// the wire.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Far more devices than any machine has; stops a mangled length from
    // allocating the heap away.
    private const int MaxFrame = 1 << 20;

    public sealed record Request(
        [property: JsonPropertyName("op")] string Op,
        [property: JsonPropertyName("i")] string? Id = null,
        [property: JsonPropertyName("v")] double? Value = null);

    public sealed record ReadingDto(
        [property: JsonPropertyName("i")] string Id,
        [property: JsonPropertyName("c")] SensorCategory Category,
        [property: JsonPropertyName("h")] string Hardware,
        [property: JsonPropertyName("n")] string Name,
        [property: JsonPropertyName("k")] SensorKind Kind,
        [property: JsonPropertyName("v")] double? Value,
        [property: JsonPropertyName("y")] string? Key = null);

    public sealed record FanDto(
        [property: JsonPropertyName("i")] string Id,
        [property: JsonPropertyName("n")] string Name,
        [property: JsonPropertyName("g")] string? GuardKey,
        [property: JsonPropertyName("r")] double? Rpm,
        [property: JsonPropertyName("p")] double? Percent);

    /// <summary>
    /// One class for both ends. Lists that are not set are left out of the
    /// frame and read back as null.
    /// </summary>
    public sealed class Response
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("v")]
        public string? Version { get; set; }

        [JsonPropertyName("r")]
        public List<ReadingDto>? Readings { get; set; }

        [JsonPropertyName("f")]
        public List<FanDto>? Fans { get; set; }
    }

    internal static T? ReadFrame<T>(PipeStream pipe, CancellationToken ct) where T : class
    {
        var header = new byte[4];
        // A null return means the pipe closed before the whole header arrived. That is a clean
        // disconnect, not an error.
        if (!ReadExactly(pipe, header, ct)) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Any length under 2 is refused, since the smallest JSON object, "{}", is already two
        // bytes. This also catches negative values from a mangled header.
        if (length < 2 || length > MaxFrame)
            throw new IOException($"Frame of {length} bytes is not a request");

        var body = new byte[length];
        if (!ReadExactly(pipe, body, ct)) return null;
        // The body must be a JSON object. Invalid JSON throws JsonException rather than returning
        // null.
        return JsonSerializer.Deserialize<T>(body, Json);
    }

    internal static void WriteFrame<T>(PipeStream pipe, T payload, CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // The length and body are sent in one write so the header is never separated from its
        // payload. For example, a 10-byte body becomes a 14-byte frame that starts 0A 00 00 00.
        var frame = new byte[body.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        pipe.Write(frame, 0, frame.Length);
    }

    private static bool ReadExactly(PipeStream pipe, byte[] buffer, CancellationToken ct)
    {
        int got = 0;
        while (got < buffer.Length)
        {
            // Cancellation is only checked between reads. A read that is already blocked waits
            // until data arrives or the pipe closes.
            ct.ThrowIfCancellationRequested();
            // A pipe read may return fewer bytes than asked for, so keep looping until the buffer
            // is full.
            int read = pipe.Read(buffer, got, buffer.Length - got);
            if (read == 0) return false;
            got += read;
        }
        return true;
    }
}
