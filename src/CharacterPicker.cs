/*
 * Builds a borderless, rounded dialog in which the user picks one of six characters from a 3x2
 * grid of tile buttons, and renders PNG preview sheets. Selected starts at the passed index.
 * Clicking a tile stores that tile's index and sets DialogResult, which closes the dialog when it
 * was shown modally. SavePreview lays out a picker that is never shown and draws it at double
 * resolution. MotionPreview.Save lays out one canvas of characters by motions and renders it at
 * its own size.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes=System.Windows.Media.Brushes;
using MediaPanel=System.Windows.Controls.Panel;
using Orientation=System.Windows.Controls.Orientation;

namespace FileNyamNyam;
public sealed class CharacterPicker:Window{
/// <summary>
/// The checkbox is collapsed and never added to the layout, so HideIcon only reports its starting
/// state, which is true only when both hideIcon and canHide are true.
/// </summary>
private readonly CheckBox hide;
/// <summary>
/// The window is never shown, so its content is measured and arranged by hand. Rendering at 192 DPI
/// into a bitmap twice the window size (712x452) keeps the same layout at a sharper scale.
/// </summary>
public static void SavePreview(string path){var w=new CharacterPicker(0,true,true);var c=(FrameworkElement)w.Content;c.Measure(new Size(w.Width,w.Height));c.Arrange(new Rect(0,0,w.Width,w.Height));c.UpdateLayout();var b=new RenderTargetBitmap((int)w.Width*2,(int)w.Height*2,96*2,96*2,PixelFormats.Pbgra32);b.Render(c);var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(b));using var fs=File.Create(path);e.Save(fs);w.Close();}
/// <summary>
/// Keeps the constructor's current index unless a tile is clicked, so closing with × or Escape
/// leaves the original value.
/// </summary>
public int Selected{get;private set;}
public bool HideIcon=>hide.IsChecked==true;
public CharacterPicker(int current,bool hideIcon,bool canHide){
Title="어떤 친구가 될까요?";Width=356;Height=226;ResizeMode=ResizeMode.NoResize;WindowStyle=WindowStyle.None;AllowsTransparency=true;WindowStartupLocation=WindowStartupLocation.CenterScreen;
Background=Brushes.Transparent;FontFamily=new FontFamily("Malgun Gothic");Selected=current;
var ink=new SolidColorBrush(Color.FromRgb(105,84,66));Foreground=ink;
var root=new Border{Background=new SolidColorBrush(Color.FromRgb(248,246,236)),BorderBrush=new SolidColorBrush(Color.FromRgb(219,222,204)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(9)};
Content=root;
var main=new DockPanel();root.Child=main;
var title=new Border{Height=39,Background=new SolidColorBrush(Color.FromRgb(243,244,235)),CornerRadius=new CornerRadius(9,9,0,0),BorderBrush=new SolidColorBrush(Color.FromRgb(219,222,204)),BorderThickness=new Thickness(0,0,0,1)};
DockPanel.SetDock(title,Dock.Top);main.Children.Add(title);
var row=new DockPanel{Margin=new Thickness(14,0,10,0)};title.Child=row;
var close=new Button{Content="×",FontSize=14,Width=24,Height=24,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=ink,ToolTip="닫기",IsCancel=true};
DockPanel.SetDock(close,Dock.Right);row.Children.Add(close);
close.Click+=(_,_)=>Close();
row.Children.Add(new TextBlock{Text=Title,FontSize=12,VerticalAlignment=VerticalAlignment.Center});
// Pressing on the title bar drags the window, but not when the press lands on the close button, so
// that button's click still goes through.
title.MouseLeftButtonDown+=(_,_)=>{if(!close.IsMouseOver)DragMove();};
var grid=new UniformGrid{Columns=3,Rows=2,Margin=new Thickness(8,8,8,7)};main.Children.Add(grid);
// Draws each tile as a rounded border whose hover and keyboard-focus colours come from triggers.
// Background and BorderBrush are template-bound, so the highlight given to the current tile below
// shows until hover overrides it.
var template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border x:Name='surface' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='6'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='surface' Property='Background' Value='#E6EBD6'/><Setter TargetName='surface' Property='BorderBrush' Value='#91A676'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='surface' Property='BorderBrush' Value='#718C56'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")!;
// index copies i so that each click handler keeps its own tile number instead of sharing the loop
// variable.
for(int i=0;i<6;i++){int index=i;var item=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};
item.Children.Add(CharacterArt.Create(i,42));item.Children.Add(new TextBlock{Text=CharacterArt.Names[i],FontSize=11,Margin=new Thickness(0,2,0,0),TextAlignment=TextAlignment.Center});
var b=new Button{Content=item,Foreground=ink,Template=template,Margin=new Thickness(4,3,4,3),Background=i==current?new SolidColorBrush(Color.FromRgb(230,235,214)):Brushes.Transparent,BorderBrush=i==current?new SolidColorBrush(Color.FromRgb(145,166,118)):Brushes.Transparent,ToolTip=CharacterArt.Names[i]+"로 선택"};
// Focus waits for Loaded because a button cannot take keyboard focus before the window is loaded.
b.Click+=(_,_)=>{Selected=index;DialogResult=true;};grid.Children.Add(b);if(i==current)Loaded+=(_,_)=>b.Focus();
}
hide=new CheckBox{IsChecked=hideIcon&&canHide,Visibility=Visibility.Collapsed};
}
}
public static class MotionPreview{
static readonly string[] Labels={"휴식","걷기","먹이 기다리기","먹기","잡혔을 때","클릭 반응","연속 클릭 호통","친구 보호","놀라 멈추기"};
/// <summary>
/// Each cell is 180 wide and 124 tall, with character ch choosing the column and motion m the row:
/// 6×180 = 1080 and 9×124 = 1116.
/// </summary>
public static void Save(string path){
var canvas=new Canvas{Width=1080,Height=1116,Background=new SolidColorBrush(Color.FromRgb(150,211,148))};
for(int ch=0;ch<6;ch++)for(int m=0;m<9;m++){
var name=new TextBlock{Text=CharacterArt.Names[ch]+" · "+Labels[m],FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(105,84,66))};
Canvas.SetLeft(name,ch*180+8);Canvas.SetTop(name,m*124+8);canvas.Children.Add(name);
for(int frame=0;frame<6;frame++){
var fig=CharacterArt.Create(ch,52,(Motion)m,frame);fig.Measure(new Size(52,70));fig.Arrange(new Rect(0,0,52,70));
// Only even frames are placed (0, 2 and 4). frame/2 puts them at x offsets 0, 58 and 116 inside
// the cell.
if(frame%2==0){Canvas.SetLeft(fig,ch*180+(frame/2)*58+5);Canvas.SetTop(fig,m*124+34);canvas.Children.Add(fig);}
}}
// The canvas is measured and arranged by hand because it is never hosted in a window, and
// RenderTargetBitmap needs a completed layout.
canvas.Measure(new Size(1080,canvas.Height));canvas.Arrange(new Rect(0,0,1080,canvas.Height));canvas.UpdateLayout();
var b=new RenderTargetBitmap(1080,(int)canvas.Height,96,96,PixelFormats.Pbgra32);b.Render(canvas);
var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(b));using var fs=File.Create(path);e.Save(fs);
}
}
