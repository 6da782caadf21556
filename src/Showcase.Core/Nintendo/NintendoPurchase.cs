namespace Showcase.Core.Nintendo;

/// <summary>A title purchased through Nintendo, with the platform it was bought for.</summary>
public sealed record NintendoPurchase(string Title, string Platform);
