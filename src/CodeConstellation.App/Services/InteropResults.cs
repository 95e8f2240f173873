namespace CodeConstellation.App.Services;

/// <summary>What the graph module drew: "2d" or "3d", and why 3D did not start when it did not.</summary>
public sealed record MountResult(string Mode, string? Error);

/// <summary>The share picture's size in output pixels.</summary>
public sealed record PictureSize(int Width, int Height);

/// <summary>The share picture as PNG bytes.</summary>
public sealed record Picture(byte[] Png);

/// <summary>Whether the picture reached the clipboard, and why not.</summary>
public sealed record CopyResult(bool Copied, string? Error);
