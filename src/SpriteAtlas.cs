using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FileNyamNyam;

/// <summary>The seasons that App.SeasonFor returns and SpriteAtlas draws.</summary>
public static class Season
{
    public const int Normal = 0, Halloween = 1, Christmas = 2;
}

/// <summary>
/// Draws the friends from one sprite sheet per season: a row per kind in CharacterArt.Files order
/// and a column per (motion, frame), plus a sleep sheet with two frames per kind.
/// </summary>
public static class SpriteAtlas
{
    static readonly string[] Sheets = ["normal", "halloween", "christmas"];
    const int CellWidth = 120, CellHeight = 148, SleepCell = 192, Frames = 6;

    public static int Season { get; private set; } = FileNyamNyam.Season.Normal;
    public static int Revision { get; private set; }

    static bool? available;
    static BitmapSource? sheet;
    static BitmapSource? sleepSheet;
    static double sleepScale;
    static readonly Dictionary<(int Kind, Motion Motion, int Frame), BitmapSource> cells = new();
    static readonly Dictionary<(int Kind, int Frame), BitmapSource> sleepCells = new();

    static string SheetPath(string suffix = "") =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Sprites", Sheets[Season] + suffix + ".png");

    public static bool Available => available ??= File.Exists(SheetPath());

    /// <summary>Switches the sheets and drops every cached bitmap; CharacterMotion redraws on the new Revision.</summary>
    public static void SelectSeason(int season)
    {
        Season = season;
        Revision++;
        available = null;
        sheet = sleepSheet = null;
        cells.Clear();
        sleepCells.Clear();
    }

    static BitmapSource Decode(string path, int pixelWidth = 0)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (pixelWidth > 0) image.DecodePixelWidth = pixelWidth;
        image.EndInit();
        image.Freeze();
        return image;
    }

    static BitmapSource Cut(BitmapSource source, int x, int y, int width, int height)
    {
        var cell = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
        cell.Freeze();
        return cell;
    }

    static BitmapSource Cell(int kind, Motion motion, int frame)
    {
        if (!cells.TryGetValue((kind, motion, frame), out var cell))
        {
            sheet ??= Decode(SheetPath());
            cells[(kind, motion, frame)] = cell =
                Cut(sheet, ((int)motion * Frames + frame) * CellWidth, kind * CellHeight, CellWidth, CellHeight);
        }
        return cell;
    }

    /// <summary>
    /// The sleep sheet is decoded at the display scale, so a frame is 192 × Desktop.Scale pixels
    /// wide; a new scale drops the decoded sheet and its frames.
    /// </summary>
    public static BitmapSource SleepFrame(int kind, int frame)
    {
        if (sleepScale != Desktop.Scale)
        {
            sleepScale = Desktop.Scale;
            sleepSheet = null;
            sleepCells.Clear();
        }
        if (!sleepCells.TryGetValue((kind, frame), out var cell))
        {
            var size = (int)Math.Round(SleepCell * sleepScale);
            sleepSheet ??= Decode(SheetPath("-sleep"), 2 * size);
            sleepCells[(kind, frame)] = cell = Cut(sleepSheet, frame % 2 * size, kind * size, size, size);
        }
        return cell;
    }

    public static Viewbox Create(int kind, double size, Motion motion, int frame)
    {
        var canvas = new Canvas { Width = 60, Height = 74 };
        canvas.Children.Add(new Image { Stretch = Stretch.Fill });
        Apply(canvas, kind, motion, frame);
        return new Viewbox { Width = size, Height = size * 74 / 60, Child = canvas, Stretch = Stretch.Uniform };
    }

    /// <summary>Shows the cell of (kind, motion, frame) in the canvas's image, at the canvas's size.</summary>
    public static void Apply(Canvas canvas, int kind, Motion motion, int frame)
    {
        var image = (Image)canvas.Children[0];
        image.Source = motion == Motion.Sleep ? SleepFrame(kind, frame) : Cell(kind, motion, frame);
        image.Width = canvas.Width;
        image.Height = canvas.Height;
        Canvas.SetLeft(image, 0);
        Canvas.SetTop(image, 0);
    }

    /// <summary>The mouth area of the cell (x 24–38, y 46–56 of the 60 × 74 drawing), placed over the drawing's mouth.</summary>
    public static UIElement Mouth(int kind, Motion motion, int frame)
    {
        var mouth = new Image { Source = Cut(Cell(kind, motion, frame), 48, 92, 28, 20), Width = 14, Height = 10 };
        Canvas.SetLeft(mouth, 24);
        Canvas.SetTop(mouth, 46);
        return mouth;
    }

    /// <summary>Checks that the outermost 2 pixels of every cell of the season's two sheets are transparent.</summary>
    public static void VerifyAlpha()
    {
        VerifyStrips(SheetPath(), CellWidth, CellHeight);
        VerifyStrips(SheetPath("-sleep"), SleepCell, SleepCell);
    }

    static void VerifyStrips(string path, int width, int height)
    {
        var source = new FormatConvertedBitmap(Decode(path), PixelFormats.Bgra32, null, 0);
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        for (var y = 0; y < source.PixelHeight; y++)
            for (var x = 0; x < source.PixelWidth; x++)
            {
                int column = x % width, row = y % height;
                bool strip = column < 2 || column >= width - 2 || row < 2 || row >= height - 2;
                if (strip && pixels[(y * source.PixelWidth + x) * 4 + 3] != 0)
                    throw new InvalidOperationException("Sprite sheet background is not transparent: " + Path.GetFileName(path));
            }
    }
}
