using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace Showcase.App;

/// <summary>Downloads pictures for display, decoded at the width they are shown at.</summary>
public static class ImageLoader
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The picture at <paramref name="url"/>, else at <paramref name="fallbackUrl"/>, frozen; null when neither loads.</summary>
    public static async Task<BitmapSource?> LoadBitmapAsync(string? url, string? fallbackUrl = null, int decodePixelWidth = 0)
    {
        foreach (string? candidate in new[] { url, fallbackUrl })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            try
            {
                byte[] bytes = await Client.GetByteArrayAsync(candidate);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                if (decodePixelWidth > 0) bitmap.DecodePixelWidth = decodePixelWidth;
                bitmap.EndInit();
                // Frozen, so the bitmap can be shared across threads and windows.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
                or NotSupportedException or InvalidOperationException or ArgumentException or UriFormatException)
            {
                // Try the fallback, then give up quietly: the caller shows a title card.
            }
        }
        return null;
    }
}
