/*
 * A rounded WPF border that shows the avatar chosen by AvatarId, either as a bitmap asset painted
 * as its background or as a centred symbol glyph set as its child. Changing AvatarId re-renders
 * the view through the property callback, and a size change rescales the glyph. Decoded bitmaps
 * are cached for the whole process by asset name and frozen, so every instance can share them.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrineVel.Auth;

namespace BrineVel.App;

public sealed class ProfileAvatarView : Border
{
    /// <summary>
    /// This cache is shared by all instances. Under contention GetOrAdd may run the factory more
    /// than once, but only one bitmap is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> Images = new(System.StringComparer.Ordinal);
    /// <summary>
    /// The change callback does not fire for the default "scout" value, which is why the
    /// constructor calls RenderAvatar itself.
    /// </summary>
    public static readonly DependencyProperty AvatarIdProperty =
        DependencyProperty.Register(nameof(AvatarId), typeof(string), typeof(ProfileAvatarView),
            new PropertyMetadata("scout", (sender, _) => ((ProfileAvatarView)sender).RenderAvatar()));

    public string AvatarId
    {
        get => (string)GetValue(AvatarIdProperty);
        set => SetValue(AvatarIdProperty, value);
    }

    public ProfileAvatarView()
    {
        CornerRadius = new CornerRadius(10);
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        SizeChanged += (_, _) => ResizeGlyph();
        RenderAvatar();
    }

    private void RenderAvatar()
    {
        // An unknown id falls back to "scout". Single throws if "scout" is missing or appears
        // twice.
        var avatar = UserPresentationRules.Avatars.FirstOrDefault(item => item.Id == AvatarId)
            ?? UserPresentationRules.Avatars.Single(item => item.Id == "scout");
        // The accessible name is the avatar's name followed by a fixed suffix.
        AutomationProperties.SetName(this, avatar.Name + "头像");
        if (avatar.AssetName is { } asset)
        {
            var image = new ImageBrush(Images.GetOrAdd(asset, static file =>
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                // OnLoad decodes the whole image at EndInit, so no stream stays open. Decoding at
                // 256 px width keeps memory small while preserving the aspect ratio.
                source.DecodePixelWidth = 256; 
                source.UriSource = new System.Uri("pack://application:,,,/BrineVel.App;component/Assets/Avatars/" + file, System.UriKind.Absolute);
                source.EndInit();
                source.Freeze();
                return source;
            }))
            { Stretch = Stretch.UniformToFill };
            image.Freeze();
            Background = image;
            // Clears any glyph left from an earlier render that had no asset.
            Child = null;
            return;
        }
        // A resource reference, rather than a fixed brush, follows theme changes. It also replaces
        // any image brush set by an earlier render.
        SetResourceReference(BackgroundProperty, "PrimarySoftBrush");
        var glyph = new TextBlock
        {
            Text = avatar.Glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
        Child = glyph;
        // Sizes the glyph at once, because SizeChanged does not fire again if the control's size
        // stays the same.
        ResizeGlyph();
    }
    private void ResizeGlyph()
    {
        // The glyph is 55% of the smaller side, with a minimum of 1. For example, 40×32 gives
        // 17.6. Before layout the actual size is 0, so the initial size of 20 stays.
        if (Child is TextBlock glyph && ActualWidth > 0 && ActualHeight > 0)
            glyph.FontSize = System.Math.Max(1, System.Math.Min(ActualWidth, ActualHeight) * 0.55);
    }
}
