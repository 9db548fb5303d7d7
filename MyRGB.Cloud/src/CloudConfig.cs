using System.Net.Http.Json;
using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>Cloud configuration, embedded at build time.</summary>
/// <remarks>
/// Read <c>SupabaseUrl</c> / <c>SupabaseKey</c> assembly metadata.
/// </remarks>
public sealed record CloudConfig(string Url, string PublishableKey)
{
	public static CloudConfig? Load()
	{
		// MYRGB_SUPABASE_URL/_KEY override the embedded values — lets a
		// locally-built binary point at a different project for testing.
		string? url = Environment.GetEnvironmentVariable("MYRGB_SUPABASE_URL")
					  ?? BuildValue("SupabaseUrl");
		string? key = Environment.GetEnvironmentVariable("MYRGB_SUPABASE_KEY")
					  ?? BuildValue("SupabaseKey");

		return string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key)
			? null
			: new CloudConfig(url.TrimEnd('/'), key);
	}

	internal static string? BuildValue(string name) =>
		typeof(CloudConfig).Assembly
			.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
			.OfType<System.Reflection.AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == name)?.Value;
}

public sealed record CloudUser(Guid Id, string? DisplayName, string? Email, string Provider);

/// <summary>One row of the remote presets table, decoded for app consumption.</summary>
public sealed record RemotePreset(string PresetId, Preset Data, bool Deleted, DateTimeOffset UpdatedAt);
