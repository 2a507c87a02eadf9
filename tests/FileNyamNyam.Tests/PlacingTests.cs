/*
 * Checks placement geometry on plain rectangles: a free spot stays clear of obstacles and inside
 * the area, FindFree gives the nearest free spot or null, a dropped friend lands beside its
 * partner, and meetings need nearness and respect a cooldown.
 */
using System.Windows;
using Xunit;

namespace FileNyamNyam.Tests;

public class PlacingTests
{
    static readonly Rect Screen = new(0, 0, 800, 600);
    static readonly Rect Icon = new(0, 0, 150, 200);

    [Fact]
    public void IsFreeRefusesAnIconOverlapASharedEdgeAndLeavingTheArea()
    {
        Assert.False(Navigation.IsFree(new Rect(100, 100, 54, 74), [Icon], Screen));
        // Left edge at x 150 touches the icon's right edge at 150; IsFree treats that shared edge
        // as blocked, while x 151 is free.
        Assert.False(Navigation.IsFree(new Rect(150, 0, 54, 74), [Icon], Screen));
        // 760 + 54 = 814 passes the 800-wide screen.
        Assert.False(Navigation.IsFree(new Rect(760, 0, 54, 74), [], Screen));
        Assert.True(Navigation.IsFree(new Rect(151, 0, 54, 74), [Icon], Screen));
    }

    [Fact]
    public void FindFreeGivesTheNearestFreeSpotAndNullOnAFullDesktop()
    {
        // Starting inside the icon at (40, 50), the expected spot moves right to x 151, just past
        // the icon, keeping y 50.
        Assert.Equal(new Point(151, 50), Navigation.FindFree(new Point(40, 50), new Size(54, 74), [Icon], Screen));
        // An obstacle covering the whole screen leaves nowhere free.
        Assert.Null(Navigation.FindFree(new Point(0, 0), new Size(54, 74), [Screen], Screen));
    }

    [Fact]
    public void AFriendFitsIntoAOneCellEnclosureWhereALabelSizedBodyDoesNot()
    {
        var page = new Rect(0, 0, 240, 300);
        // The walls leave a gap 67 wide (x 83–150) and 92 high (y 107–199): 76×96 cannot fit,
        // 54×74 can.
        Rect[] walls = [new(0, 0, 83, 300), new(150, 0, 90, 300), new(83, 0, 67, 107), new(83, 199, 67, 101)];
        Assert.Null(Navigation.FindFree(new Point(90, 100), new Size(76, 96), walls, page));
        // FriendWindow.CollisionSize: the window class itself can't load here, as WPF's native text module needs Windows.
        var friend = new Size(54, 74);
        var spot = Navigation.FindFree(new Point(90, 100), friend, walls, page);
        Assert.NotNull(spot);
        Assert.True(Navigation.IsFree(new Rect(spot.Value, friend), walls, page));
    }

    [Fact]
    public void ADroppedFriendLandsBesideItsPartnerOrNowhereWhenCrowded()
    {
        var partner = new Rect(311, 200, 54, 74);
        var spot = SocialEncounters.FindDropPosition(partner.TopLeft, partner.Size, partner, [], new Rect(0, 0, 1000, 800));
        Assert.NotNull(spot);
        // The spot is at least 88 px to one side of the partner and does not overlap it.
        Assert.True(Math.Abs(spot.Value.X - partner.X) >= 88);
        Assert.False(new Rect(spot.Value, partner.Size).IntersectsWith(partner));
        // An obstacle filling the whole area leaves no drop spot.
        Assert.Null(SocialEncounters.FindDropPosition(partner.TopLeft, partner.Size, partner,
            [new Rect(0, 0, 1000, 800)], new Rect(0, 0, 1000, 800)));
    }

    [Fact]
    public void FriendsOverlapOnlyWhenTheyShareArea()
    {
        Assert.True(SocialEncounters.Overlaps(new Rect(0, 0, 54, 74), new Rect(20, 20, 54, 74)));
        // Rectangles that only touch at x 54 do not overlap, unlike IsFree's shared-edge rule.
        Assert.False(SocialEncounters.Overlaps(new Rect(0, 0, 54, 74), new Rect(54, 0, 54, 74)));
    }

    [Fact]
    public void FriendsMeetOnlyWhenNearAndNotAgainDuringTheirCooldownInEitherOrder()
    {
        var encounters = new SocialEncounters();
        var now = DateTime.UtcNow;
        // 500 px apart is too far to meet; 120 px is near enough.
        Assert.False(encounters.TryMeet("a", "b", new Point(0, 0), new Point(500, 0), now));
        Assert.True(encounters.TryMeet("a", "b", new Point(0, 0), new Point(120, 0), now));
        // The same pair in reverse order 1 s later is still on cooldown, so it applies per pair in
        // either order; 76 s later they meet again.
        Assert.False(encounters.TryMeet("b", "a", new Point(120, 0), new Point(0, 0), now.AddSeconds(1)));
        Assert.True(encounters.TryMeet("a", "b", new Point(0, 0), new Point(120, 0), now.AddSeconds(76)));
    }
}
