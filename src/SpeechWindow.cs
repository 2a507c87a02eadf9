using System.Windows;
using System.Windows.Controls;

namespace FileNyamNyam;

/// <summary>
/// Shows a friend's speech bubble in a window of its own, so it is not clipped by the friend's
/// 76×100 window. It sits at desktop level with the friends and never takes a click.
/// </summary>
public sealed class SpeechWindow : Window
{
    readonly Border bubble;

    public SpeechWindow(Border bubble)
    {
        this.bubble = bubble;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        (bubble.Parent as Panel)?.Children.Remove(bubble);
        bubble.Margin = new Thickness(0);
        Content = bubble;
        Fit();
        SourceInitialized += (_, _) => { Desktop.Attach(this); Desktop.MakeClickThrough(this); };
    }

    void Fit()
    {
        bubble.Measure(new Size(180, double.PositiveInfinity));
        Width = Math.Ceiling(bubble.DesiredSize.Width);
        Height = Math.Ceiling(bubble.DesiredSize.Height);
    }

    /// <summary>Centres the bubble over the friend, just above its top edge.</summary>
    public void Follow(FriendWindow pet)
    {
        Fit();
        Desktop.Place(this, pet.Model.X + (pet.Width - Width) / 2, pet.Model.Y - Height);
    }
}
