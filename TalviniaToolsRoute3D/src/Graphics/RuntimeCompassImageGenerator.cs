/*
 * Returns the path of a 12×12 BMP marker for a label. The marker is drawn under Runtime/Compass
 * beside the assembly on first request, and the existing file is reused afterwards. 'length' draws
 * an orange square. 'cardinal-N' and 'split-N', with N from 0 to 3, use CompassPalette brushes.
 * 'inner' and 'forward' have fixed colours, and any other label gets a green dot. Failures inside
 * the try are rethrown as an IOException naming the path.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talvinia.Tools.Route3D.Infrastructure;

namespace Talvinia.Tools.Route3D.Graphics
{
    internal static class RuntimeCompassImageGenerator
    {
        public static string CreateMarker(string label)
        {
            var assemblyDirectory = Path.GetDirectoryName(typeof(RuntimeCompassImageGenerator).Assembly.Location);
            // Each label gets its own file. Because an existing file is returned unchanged, a
            // change to the drawing only shows once the file name differs.
            var path = Path.Combine(assemblyDirectory, "Runtime", "Compass", "dot-v8-" + label + ".bmp");

            try
            {
                if (File.Exists(path)) return path;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    Brush brush = label == "inner" ? Brushes.HotPink :
                        label == "forward" ? Brushes.Magenta : Brushes.MediumSeaGreen;
                    // Substring(9) is the text after 'cardinal-'. A suffix that is not a number,
                    // or is outside 0..3, keeps the brush chosen above, and the same holds for
                    // 'split-'.
                    if (label.StartsWith("cardinal-", StringComparison.Ordinal) &&
                        int.TryParse(label.Substring(9), out var cardinal) && cardinal is >= 0 and < 4)
                        brush = CompassPalette.CardinalBrush(cardinal);
                    if (label.StartsWith("split-", StringComparison.Ordinal) &&
                        int.TryParse(label.Substring(6), out var split) && split is >= 0 and < 4)
                        brush = CompassPalette.SplitBrush(split);

                    if (label == "length")
                    {
                        context.DrawRectangle(Brushes.DarkOrange,
                            new Pen(Brushes.White, 1), new Rect(1.5, 1.5, 9, 9));
                    }
                    else
                    {
                        context.DrawEllipse(brush, new Pen(Brushes.DarkSlateGray, 1), new Point(6, 6), 4.5, 4.5);
                    }
                }

                // At 96 DPI the 12 device-independent units become exactly 12 pixels.
                var bitmap = new RenderTargetBitmap(12, 12, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new BmpBitmapEncoder();
                // The image is converted to 24-bit BGR, dropping the alpha channel, before it is
                // encoded as BMP.
                encoder.Frames.Add(BitmapFrame.Create(
                    new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
                using (var stream = File.Create(path))
                {
                    encoder.Save(stream);
                    Log.Write("Compass marker: " + path);
                    return path;
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new IOException("Could not generate compass marker '" + path + "': " + ex.Message, ex);
            }
        }
    }
}
