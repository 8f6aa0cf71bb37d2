/*
 * Draws a bitmap as a nine-slice frame sized to the element's current ActualWidth and
 * ActualHeight. Slice gives the four cut distances in source pixels. The 3x3 cropped pieces are
 * built on the first render and cached until Source, Slice or the template changes. Each render
 * scales the cut lines to the element size and stretches every piece into its cell.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Wot082.Launcher;

/// Рамка нарезкой 9 частей: углы не тянутся, края тянутся одной линией, середина
/// — по обеим осям. Растрированная картинка, а не вектор.
public sealed class SliceImage : FrameworkElement
{
    /// <summary>
    /// Changing either property drops the cached pieces and requests a redraw.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(SliceImage),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((SliceImage)d)._pieces = null));
    public static readonly DependencyProperty SliceProperty = DependencyProperty.Register(
        nameof(Slice), typeof(Thickness), typeof(SliceImage),
        new FrameworkPropertyMetadata(new Thickness(8), FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((SliceImage)d)._pieces = null));

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Thickness Slice { get => (Thickness)GetValue(SliceProperty); set => SetValue(SliceProperty, value); }

    /// <summary>
    /// Nine cropped pieces indexed row*3+col; a cell with no width or height stays null and is
    /// skipped when drawing.
    /// </summary>
    private ImageSource?[]? _pieces;

    public SliceImage()
    {
        // High-quality scaling for the stretched edge and middle pieces.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        SnapsToDevicePixels = true;
    }

    public override void OnApplyTemplate() => _pieces = null;

    protected override void OnRender(DrawingContext dc)
    {
        // Sources that are not bitmaps draw nothing.
        if (Source is not System.Windows.Media.Imaging.BitmapSource bmp)
            return;
        var pw = bmp.PixelWidth;
        var ph = bmp.PixelHeight;
        var s = Slice;

        // Колонки и строки 3x3: 0, левый рез, правый рез, край — у каждой ячейки
        // своя вырезка из источника. Вырезки готовятся один раз, не на каждый кадр.
        int[] sx = { 0, (int)s.Left, pw - (int)s.Right, pw };
        // Slice values are truncated to whole source pixels: a 64×64 source with Slice 8 cuts at
        // 0, 8, 56, 64 on both axes.
        int[] sy = { 0, (int)s.Top, ph - (int)s.Bottom, ph };
        if (_pieces == null)
        {
            _pieces = new ImageSource[9];
            for (var row = 0; row < 3; row++)
                for (var col = 0; col < 3; col++)
                {
                    var iw = sx[col + 1] - sx[col];
                    var ih = sy[row + 1] - sy[row];
                    if (iw > 0 && ih > 0)
                    {
                        var piece = new System.Windows.Media.Imaging.CroppedBitmap(bmp, new Int32Rect(sx[col], sy[row], iw, ih));
                        piece.Freeze();
                        _pieces[row * 3 + col] = piece;
                    }
                }
        }

        var w = ActualWidth;
        var h = ActualHeight;
        // Рамка тоньше своих резов (короткая плашка среди прочих): резы сжимаются
        // пропорционально, иначе углы перехлёстываются и рисуется мусор.
        var kx = Math.Min(1, w / Math.Max(1, s.Left + s.Right));
        // Example: width 10 with Left+Right 16 gives kx 0.625, so each corner takes 5 units and
        // the middle column is empty. Max(1, …) avoids dividing by zero when the cuts are 0.
        var ky = Math.Min(1, h / Math.Max(1, s.Top + s.Bottom));
        double[] dx = { 0, s.Left * kx, w - s.Right * kx, w };
        double[] dy = { 0, s.Top * ky, h - s.Bottom * ky, h };
        for (var row = 0; row < 3; row++)
        for (var col = 0; col < 3; col++)
        {
            var piece = _pieces[row * 3 + col];
            var w2 = dx[col + 1] - dx[col];
            var h2 = dy[row + 1] - dy[row];
            if (piece == null || w2 <= 0 || h2 <= 0)
                continue;
            // Cells other than the last column and row extend half a unit into their neighbour, so
            // no seam shows between adjacent pieces.
            dc.DrawImage(piece, new Rect(dx[col], dy[row], w2 + (col < 2 ? 0.5 : 0), h2 + (row < 2 ? 0.5 : 0)));
        }
    }
}
