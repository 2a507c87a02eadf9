/*
 * Renders one character drawing at eight pixel sizes, encodes each as PNG and writes them all into
 * one multi-resolution ICO file at the given path. Each frame is drawn from the vector shapes
 * rather than the sprite atlas, cropped to its drawn bounds and scaled to fill a square with a
 * small margin. The ICO header and directory are written first, followed by the PNG data in the
 * same order.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;

namespace FileNyamNyam;

public static class AppIcon
{
    public static void Export(string path)
    {
        var sizes = new[] { 16, 20, 24, 32, 48, 64, 128, 256 };
        var frames = new byte[sizes.Length][];
        for (var index = 0; index < sizes.Length; index++)
        {
            var size = sizes[index];
            // Passing true as the last argument forces the SVG shapes, so the canvas children
            // below are real strokes that can be restyled.
            var art = CharacterArt.Create(2, 60, null, 0, true);
            // At 24 px and under strokes are thickened by 1.45, so a 1.8 stroke becomes 2.61 and
            // outlines stay visible.
            if (size <= 24 && art.Child is System.Windows.Controls.Canvas canvas)
                foreach (var shape in canvas.Children.OfType<System.Windows.Shapes.Shape>().Where(s => s.Stroke is not null))
                    shape.StrokeThickness *= 1.45;
            // The art is never shown in a window, so layout has to be run by hand before its
            // descendant bounds are valid.
            art.Measure(new Size(60, 74));
            art.Arrange(new Rect(0, 0, 60, 74));
            art.UpdateLayout();
            var character = art.Child;
            var bounds = VisualTreeHelper.GetDescendantBounds(character);
            // Setting Viewbox to the drawn bounds crops away empty canvas space before the uniform
            // scaling.
            var brush = new VisualBrush(character)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = bounds,
                Stretch = Stretch.Uniform
            };
            var visual = new DrawingVisual();
            // At 16 px the drawn square runs from 0.5 to 15.5, leaving 15 px of art.
            var margin = size <= 24 ? 0.5 : 1;
            using (var context = visual.RenderOpen())
            context.DrawRectangle(brush, null, new Rect(margin, margin, size - margin * 2, size - margin * 2));
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = new MemoryStream();
            encoder.Save(output);
            frames[index] = output.ToArray();
        }
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)sizes.Length);
        // The first image starts after the 6-byte header and one 16-byte directory entry per size:
        // 6 + 16 × 8 = 134.
        var offset = 6 + 16 * sizes.Length;
        for (var index = 0; index < sizes.Length; index++)
        {
            // A byte can't hold 256, so the ICO format stores 0 for that width and height.
            writer.Write((byte)(sizes[index] == 256 ? 0 : sizes[index]));
            writer.Write((byte)(sizes[index] == 256 ? 0 : sizes[index]));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(frames[index].Length);
            writer.Write(offset);
            offset += frames[index].Length;
        }
        foreach (var frame in frames) writer.Write(frame);
    }
}
