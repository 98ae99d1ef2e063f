// Stand-in for WpfAnimatedGif.ImageBehavior (package WpfAnimatedGif, not served here): sets the image's
// source. The frame-by-frame GIF animation of the package is not rebuilt: the first frame shows.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif;

/// <summary>Attached property that gives an <see cref="Image"/> its (animated) source.</summary>
public static class ImageBehavior
{
    public static readonly DependencyProperty AnimatedSourceProperty =
        DependencyProperty.RegisterAttached("AnimatedSource", typeof(ImageSource), typeof(ImageBehavior),
            new PropertyMetadata(null, (d, e) =>
            {
                if (d is Image image) image.Source = e.NewValue as ImageSource;
            }));

    public static ImageSource? GetAnimatedSource(Image image) => (ImageSource?)image.GetValue(AnimatedSourceProperty);

    public static void SetAnimatedSource(Image image, ImageSource? value) => image.SetValue(AnimatedSourceProperty, value);
}
