using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Showcase.App;

/// <summary>
/// A cover, capsule or screenshot shown for a game. When the art's shape doesn't fit the frame,
/// the whole picture is shown inside a dimmed, blurred copy of itself. When it almost fits, the
/// picture is cropped to fill the frame.
/// </summary>
public sealed class CoverImage : Grid
{
    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
        nameof(Url), typeof(string), typeof(CoverImage), new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty FallbackUrlProperty = DependencyProperty.Register(
        nameof(FallbackUrl), typeof(string), typeof(CoverImage), new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// There is no change callback, so the width is only read when a new load starts.
    /// </summary>
    public static readonly DependencyProperty DecodeWidthProperty = DependencyProperty.Register(
        nameof(DecodeWidth), typeof(int), typeof(CoverImage), new PropertyMetadata(320));

    /// <summary>
    /// This is a ratio of aspects. Values below 1 make every picture fade.
    /// </summary>
    public static readonly DependencyProperty MaxCropProperty = DependencyProperty.Register(
        nameof(MaxCrop), typeof(double), typeof(CoverImage), new PropertyMetadata(1.3, OnLayoutChanged));

    /// <summary>Whether the whole picture is shown over the blurred backdrop when it doesn't fit the
    /// frame. When this is off, only the backdrop is shown in that case.</summary>
    public static readonly DependencyProperty ShowFramedArtProperty = DependencyProperty.Register(
        nameof(ShowFramedArt), typeof(bool), typeof(CoverImage), new PropertyMetadata(true, OnLayoutChanged));

    private readonly Image _backdrop;
    private readonly Border _dim;
    private readonly Image _art;
    private int _loadVersion;

    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public string? FallbackUrl
    {
        get => (string?)GetValue(FallbackUrlProperty);
        set => SetValue(FallbackUrlProperty, value);
    }

    public int DecodeWidth
    {
        get => (int)GetValue(DecodeWidthProperty);
        set => SetValue(DecodeWidthProperty, value);
    }

    public double MaxCrop
    {
        get => (double)GetValue(MaxCropProperty);
        set => SetValue(MaxCropProperty, value);
    }

    public bool ShowFramedArt
    {
        get => (bool)GetValue(ShowFramedArtProperty);
        set => SetValue(ShowFramedArtProperty, value);
    }

    public CoverImage()
    {
        _backdrop = new Image
        {
            Stretch = Stretch.UniformToFill,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Effect = new BlurEffect { Radius = 24, RenderingBias = RenderingBias.Performance },
        };
        _dim = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
        };
        _art = new Image { Stretch = Stretch.UniformToFill };
        // Keeps the overflow from UniformToFill and the blur inside the frame.
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(_art, BitmapScalingMode.HighQuality);
        // Child order sets stacking: backdrop at the bottom, the dim layer over it, the art on
        // top.
        Children.Add(_backdrop);
        Children.Add(_dim);
        Children.Add(_art);
        // The frame's aspect changes with the size, so the crop-or-fade choice is made again.
        SizeChanged += (_, _) => UpdateLayoutMode();
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs _) => ((CoverImage)d).Load();

    private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs _) => ((CoverImage)d).UpdateLayoutMode();

    private async void Load()
    {
        // Each load takes a new version number. When an older load finishes after a newer Url or
        // FallbackUrl was set, its bitmap is dropped, so a slow earlier picture can't replace the
        // current one.
        int version = ++_loadVersion;
        // The old picture and backdrop are cleared first, so the previous game's art isn't shown
        // while the new one decodes.
        _art.Source = null;
        _backdrop.Source = null;
        UpdateLayoutMode();
        if (string.IsNullOrEmpty(Url) && string.IsNullOrEmpty(FallbackUrl))
        {
            return;
        }
        BitmapSource? decoded = await ImageLoader.LoadBitmapAsync(Url, FallbackUrl, DecodeWidth);
        if (version != _loadVersion)
        {
            return;
        }
        _art.Source = decoded;
        UpdateLayoutMode();
    }

    /// <summary>
    /// Crop (fill) when the picture's aspect is near the frame's, frame-and-fade when it isn't.
    /// The default lets the aspect differ by about a third before the fade is used.
    /// </summary>
    private void UpdateLayoutMode()
    {
        var fade = false;
        // If there is no bitmap, a zero height or a control not yet laid out, the picture is
        // cropped rather than divided by zero. The SizeChanged handler runs this again once sizes
        // exist.
        if (_art.Source is BitmapSource art && art.PixelHeight > 0 && ActualWidth > 0 && ActualHeight > 0)
        {
            double picture = (double)art.PixelWidth / art.PixelHeight;
            double frame = ActualWidth / ActualHeight;
            // Taking the larger ratio treats too wide and too tall alike. For example, a 460×215
            // capsule (2.14) in a 3:4 frame (0.75) gives 2.85, which is over 1.3, so it fades. A
            // 600×900 cover (0.667) in the same frame gives 1.125, so it is cropped.
            fade = Math.Max(picture / frame, frame / picture) > MaxCrop;
        }
        _backdrop.Source = fade ? _art.Source : null;
        _backdrop.Visibility = _dim.Visibility = fade ? Visibility.Visible : Visibility.Collapsed;
        // Uniform shows the whole picture over the backdrop, while UniformToFill crops it to fill
        // the frame.
        _art.Stretch = fade ? Stretch.Uniform : Stretch.UniformToFill;
        _art.Visibility = fade && !ShowFramedArt ? Visibility.Collapsed : Visibility.Visible;
    }
}
