using System.Diagnostics;
using System.Security.Principal;

namespace MyRGB.Cloud;

/// <remarks>
/// <see cref="Process.Start(ProcessStartInfo)"/> with <c>UseShellExecute</c> on a
/// bare URL reaches the default web browser. When MyRGB is elevated the URL is
/// handed to Explorer instead.
/// </remarks>
public static class Browser
{
	private static readonly bool Elevated = CheckElevated();

	public static void Open(string url)
	{
		// Only web URLs and Windows' own settings scheme — never a filesystem path.
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
			uri.Scheme is not ("https" or "http" or "ms-settings"))
		{
			throw new ArgumentException($"Not a web or settings link: {url}", nameof(url));
		}

		ProcessStartInfo start = Elevated
			? new ProcessStartInfo("explorer.exe")
			{
				ArgumentList = { uri.AbsoluteUri },
				UseShellExecute = false,
			}
			: new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };

		Process.Start(start)?.Dispose();
	}

	private static bool CheckElevated()
	{
		if (!OperatingSystem.IsWindows())
		{
			return false;
		}

		using (var identity = WindowsIdentity.GetCurrent())
		{
			return new WindowsPrincipal(identity).IsInRole(
				WindowsBuiltInRole.Administrator);
		}
	}
}
