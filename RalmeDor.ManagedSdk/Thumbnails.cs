using System;

namespace RalmeDor.ManagedSdk;

/// <summary>A request for a thumbnail no larger than MaximumWidth by MaximumHeight.</summary>
public sealed record ThumbnailRequest(
    string FullPath,
    int MaximumWidth,
    int MaximumHeight,
    ThumbnailQuality Quality);

/// <summary>
/// Top-down 32-bit BGRA pixels, exactly Width * Height * 4 bytes.
/// </summary>
public sealed record ThumbnailImage(int Width, int Height, ReadOnlyMemory<byte> Bgra32Pixels);

/// <summary>A thumbnail provider; GetThumbnail returns null to decline a file.</summary>
public interface IThumbnailProviderExtension : IDisposable
{
    bool Initialize(IThumbnailProviderContext context);
    ThumbnailImage? GetThumbnail(ThumbnailRequest request, IThumbnailProviderContext context);
}
