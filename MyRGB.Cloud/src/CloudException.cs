namespace MyRGB.Cloud;

/// <summary>What <see cref="ICloud"/> throws — message ready to show directly to the user.</summary>
public sealed class CloudException(string message, Exception? inner = null)
    : Exception(message, inner);
