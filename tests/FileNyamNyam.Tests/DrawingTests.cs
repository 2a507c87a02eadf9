/*
 * Checks App.SeasonFor's date ranges, that CharacterMotion.Pose keeps each shipped drawing's body
 * outline for every motion and frame, and the mouths it sets for click and surprise reactions.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace FileNyamNyam.Tests;

public class DrawingTests
{
    /// <summary>
    /// Each edge day is tested at 23:59:59, so a season holds through the end of that day: 1 from
    /// 24 to 31 October, 2 from 18 to 25 December, 0 otherwise.
    /// </summary>
    [Theory]
    [InlineData(2026, 10, 23, 0)]
    [InlineData(2026, 10, 24, 1)]
    [InlineData(2026, 10, 31, 1)]
    [InlineData(2026, 11, 1, 0)]
    [InlineData(2026, 12, 17, 0)]
    [InlineData(2026, 12, 18, 2)]
    [InlineData(2026, 12, 25, 2)]
    [InlineData(2026, 12, 26, 0)]
    public void SeasonsStartAndEndOnTheirDates(int year, int month, int day, int season) =>
        Assert.Equal(season, App.SeasonFor(new DateTime(year, month, day, 23, 59, 59)));

    [Fact]
    public void PosingAShippedDrawingNeverChangesItsOutline()
    {
        foreach (var file in CharacterArt.Files)
        {
            var drawing = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Assets", file + ".svg"));
            // The outline is the one path starting "M9 45"; Single fails the test if a drawing has
            // none or several.
            var outline = drawing.Elements().Select(e => (string?)e.Attribute("d")).Single(d => d?.StartsWith("M9 45") == true);
            foreach (var motion in Enum.GetValues<Motion>())
                for (var frame = 0; frame < 6; frame++)
                {
                    // Pose changes the element it gets, so each pose works on a fresh copy.
                    var posed = new XElement(drawing);
                    CharacterMotion.Pose(posed, motion, frame);
                    Assert.Contains(posed.Elements(), e => (string?)e.Attribute("d") == outline);
                }
        }
    }

    [Theory]
    [InlineData(Motion.React, 0, "M25 49q5 10 10 0")]
    [InlineData(Motion.Angry, 1, "M25 51q5-3 10 0")]
    [InlineData(Motion.Angry, 4, "M25 51q5 3 10 0")]
    [InlineData(Motion.Surprised, 0, "M28 48a3 4 0 1 0 6 0a3 4 0 1 0-6 0")]
    public void ClickAndSurpriseReactionsRewriteTheMouth(Motion motion, int frame, string mouth)
    {
        // The drawing holds only a mouth path, so the first element is the one Pose rewrites.
        var drawing = new XElement("svg", CharacterMotion.Path("M27 50q3 4 6 0"));
        CharacterMotion.Pose(drawing, motion, frame);
        Assert.Equal(mouth, (string?)drawing.Elements().First().Attribute("d"));
    }
}
