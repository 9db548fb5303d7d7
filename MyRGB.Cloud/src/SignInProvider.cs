namespace MyRGB.Cloud;

/// <summary>One way to sign in – id is what the backend expects.</summary>
public sealed record SignInProvider(string Id, string Name)
{
    /// <summary>
    /// Id is the value the backend expects, so edit Name freely but keep Id unchanged.
    /// </summary>
    public static readonly IReadOnlyList<SignInProvider> All =
    [
        new("google", "Google"),
        new("github", "GitHub"),
        new("discord", "Discord"),
    ];
}
