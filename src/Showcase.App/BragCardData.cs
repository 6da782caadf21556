using System.Windows;
using System.Windows.Media.Imaging;
using Showcase.Core.Models;

namespace Showcase.App;

/// <summary>
/// Everything needed to draw one brag card: the totals, the box arts and a footer line.
/// </summary>
public sealed record BragCardData(LibraryStats Stats, IReadOnlyList<BitmapSource> Posters, string Footer);
