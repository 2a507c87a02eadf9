/*
 * Builds a character drawing as a WPF Viewbox, either from the sprite atlas or by converting the
 * path and circle children of a per-character SVG file into WPF shapes. For the SVG route, a
 * motion and frame index add pose changes, an optional mouth overlay, a per-frame rotation or lift
 * of the whole canvas, and for Surprised an extra mark.
 */
using System.IO;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FileNyamNyam;

public static class CharacterArt
{
    /// <summary>
    /// Display names in the same order as Files; the index into both is the kind passed to Create.
    /// </summary>
    public static readonly string[] Names = ["토끼", "곰", "고양이", "병아리", "개구리", "강아지"];
    public static readonly string[] Files = ["rabbit", "bear", "cat", "chick", "frog", "dog"];

    /// <summary>
    /// A missing attribute throws; invariant culture keeps "1.5" parsing the same under any locale.
    /// </summary>
    static double N(XElement e, string k)
    {
        return double.Parse(e.Attribute(k)!.Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static Viewbox Create(int kind, double size = 96, Motion? motion = null, int frame = 0, bool original = false)
    {
        // Out-of-range kinds are clamped, so 9 draws index 5 and -1 draws index 0.
        kind = Math.Clamp(kind, 0, 5);
        if (!original && SpriteAtlas.Available) return SpriteAtlas.Create(kind, size, motion.GetValueOrDefault(), frame);
        var doc = XElement.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", Files[kind] + ".svg"));
        if (motion is { } actual) CharacterMotion.Pose(doc, actual, frame);
        var canvas = new Canvas { Width = 60, Height = 74 };
        // Only direct children of the SVG root are read; any other element name, including groups,
        // is skipped.
        foreach (var shape in doc.Elements())
        {
            System.Windows.Shapes.Shape item;
            if (shape.Name.LocalName == "path")
                item = new System.Windows.Shapes.Path { Data = Geometry.Parse(shape.Attribute("d")!.Value) };
            else if (shape.Name.LocalName == "circle")
            {
                // SVG circles are given by their centre, while canvas shapes are placed by their
                // top-left corner: r 3 at cx 20 starts at left 17 and is 6 wide.
                var r = N(shape, "r");
                item = new Ellipse { Width = r * 2, Height = r * 2 };
                Canvas.SetLeft(item, N(shape, "cx") - r);
                Canvas.SetTop(item, N(shape, "cy") - r);
            }
            else continue;
            // Missing attributes fall back to a brown stroke, no fill and width 1.8; the literal
            // "none" becomes a null brush.
            var stroke = shape.Attribute("stroke")?.Value ?? "#82694f";
            var fill = shape.Attribute("fill")?.Value ?? "none";
            item.Stroke = stroke == "none" ? null : (Brush)new BrushConverter().ConvertFromString(stroke)!;
            item.Fill = fill == "none" ? null : (Brush)new BrushConverter().ConvertFromString(fill)!;
            item.StrokeThickness = shape.Attribute("stroke-width") is { } w
                ? double.Parse(w.Value, System.Globalization.CultureInfo.InvariantCulture) : 1.8;
            item.StrokeStartLineCap = PenLineCap.Round;
            item.StrokeEndLineCap = PenLineCap.Round;
            item.StrokeLineJoin = PenLineJoin.Round;
            canvas.Children.Add(item);
        }
        // When the atlas is available, its mouth is laid over the SVG shapes for Ready, and for
        // Eat only in frames 0 to 2.
        if (SpriteAtlas.Available && (motion.GetValueOrDefault() == Motion.Ready || (motion.GetValueOrDefault() == Motion.Eat && frame < 3)))
            canvas.Children.Add(SpriteAtlas.Mouth(kind, motion.Value, frame));

        if (motion is Motion.Walk or Motion.Right or Motion.Celebrate or Motion.Held or Motion.React or Motion.Angry)
        {
            // frame indexes this six-entry table, so it has to be 0 to 5 for these motions.
            var offsets = new[] { 0, 1, 1, 0, -1, -1 };
            var o = offsets[frame];
            var group = new TransformGroup();
            // Walk sways over frames as -14, -10, -10, -14, -18, -18 degrees; Right and Celebrate
            // hold -12; Held, Angry and React swing o times 9, 4 and 5.
            var facing = motion == Motion.Walk ? -14 + o * 4
                : motion is Motion.Right or Motion.Celebrate ? -12
                : motion == Motion.Held ? o * 9
                : motion == Motion.Angry ? o * 4
                : o * 5;
            // The rotation pivots at canvas point (30, 48).
            group.Children.Add(new RotateTransform(facing, 30, 48));
            // React also bobs up 3 units on every frame where o is not 0.
            if (motion == Motion.React)
                group.Children.Add(new TranslateTransform(0, -Math.Abs(o) * 3));
            canvas.RenderTransform = group;
        }
        if (motion == Motion.Surprised)
        {
            var mark = new System.Windows.Shapes.Path { Data = Geometry.Parse("M53 7l2-7M52 12l.1-.1"), Stroke = new SolidColorBrush(Color.FromRgb(130, 105, 79)), StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            canvas.Children.Add(mark);
            // Surprised isn't in the tilt list above, so this transform doesn't replace a
            // rotation.
            var lift = new[] { 0, -3, -2, -1, 0, 0 }[frame];
            canvas.RenderTransform = new TranslateTransform(0, lift);
        }
        // The height keeps the 60 by 74 canvas ratio, so size 96 gives 118.4.
        return new Viewbox { Width = size, Height = size * 74 / 60, Child = canvas, Stretch = Stretch.Uniform };
    }
}
