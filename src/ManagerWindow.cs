/*
 * Builds the folder-friend management window entirely in code. It has a header of buttons that
 * call into App, a scrolling list of friend cards that Refresh rebuilds from app.Settings.Friends,
 * a wrapping options area and a status line. SleepRowBinding ties each card's sleep button and
 * folder text to the matching pet's SleepingChanged event, subscribing only while the window is
 * visible. Closing hides the window rather than destroying it. VerifySleepRowSynchronization
 * exercises that binding and throws on any mismatch, and SavePreview renders the window offscreen
 * to a PNG with sample friends.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WpfColor=System.Windows.Media.Color;
using WpfBrushConverter=System.Windows.Media.BrushConverter;
using WpfHorizontalAlignment=System.Windows.HorizontalAlignment;
using WpfMessageBox=System.Windows.MessageBox;
using FileNyamNyam.Resources;

namespace FileNyamNyam;

public sealed class ManagerWindow:Window{
 readonly System.Collections.Generic.List<SleepRowBinding>sleepRows=new();
 /// <summary>
 /// Keeps one card's button label and detail text in line with a pet's sleeping state. pet may be
 /// null when no running pet matches the friend; the row then shows the awake form and never
 /// subscribes.
 /// </summary>
 sealed class SleepRowBinding:IDisposable{
  readonly FriendWindow pet;
  readonly string folder;readonly Button button;readonly TextBlock details;
  /// <summary>
  /// Guards against adding the handler twice or removing it when it was never added.
  /// </summary>
  bool tracking;
  /// <summary>
  /// Counts refreshes so the self-check can detect missed or duplicate notifications.
  /// </summary>
  internal int Updates{get;private set;}
  public SleepRowBinding(FriendWindow pet,string folder,Button button,TextBlock details){
   (this.pet,this.folder,this.button,this.details)=(pet,folder,button,details);Update();
  }
  public void Track(bool enabled){
   if(tracking==enabled)return;
   tracking=enabled;
   if(pet is not null){
    if(enabled)pet.SleepingChanged+=Changed;else pet.SleepingChanged-=Changed;
   }
   // Refreshing on enable catches state changes made while unsubscribed.
   if(enabled)Update();
  }
  void Changed(object? sender,EventArgs e)=>Update();
  /// <summary>
  /// When sleeping, the button shows the wake label and the details show a fixed resting text in
  /// place of the folder path; awake restores the sleep label and the path.
  /// </summary>
  void Update(){bool sleeping=pet?.Sleeping??false;button.Content=sleeping?"깨우기":"재우기";details.Text=sleeping?"담요 덮고 쉬는 중":folder;Updates++;}
  public void Dispose()=>Track(false);
 }
 /// <summary>
 /// Parses a colour string such as "#FAF8F0" into a brush, creating a new converter on each call.
 /// </summary>
 static Brush Color(string value)=>(Brush)new WpfBrushConverter().ConvertFromString(value)!;
 static TextBlock Text(string text,double size,string color,bool bold=false)=>new(){Text=text,FontSize=size,Foreground=Color(color),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal};
 static Button Button(string text,Action action){var b=new Button{Content=text};b.Click+=(_,_)=>action();return b;}
 readonly App app; readonly StackPanel list; readonly StackPanel seasons; readonly TextBlock status;
 public ManagerWindow(App app){
  this.app=app;Title=UiStrings.Title;Width=804;Height=750;MinWidth=690;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterScreen;
  Background=Color("#FAF8F0");
  // Rows are header (auto), card list (fills the rest) and options (auto); the constructor adds a
  // fourth auto row later for the status line.
  var root=new Grid{Margin=new(30)};root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  var header=new DockPanel{Margin=new(0,0,0,18)};
  var heading=new StackPanel();heading.Children.Add(Text(UiStrings.Title,25,"#3E3025",true));heading.Children.Add(Text(UiStrings.SubHeading,12,"#836B55"));
  header.Children.Add(heading);
  seasons=new(){Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
  header.Children.Add(seasons);
  // The label reflects BasicAppearance as it stands when the window is constructed.
  var colorSwitch=Button(app.Settings.BasicAppearance?UiStrings.ColorAppearance:UiStrings.BasicAppearance,()=>app.ToggleBasicAppearance());
  colorSwitch.VerticalAlignment=VerticalAlignment.Center;colorSwitch.Margin=new(10,0,0,0);header.Children.Add(colorSwitch);
  var sleepAll=Button(UiStrings.SleepAll,()=>app.SleepAll());sleepAll.VerticalAlignment=VerticalAlignment.Center;sleepAll.Margin=new(6,0,0,0);header.Children.Add(sleepAll);
  var wakeAll=Button(UiStrings.WakeAll,()=>app.WakeAll());wakeAll.VerticalAlignment=VerticalAlignment.Center;wakeAll.Margin=new(6,0,0,0);header.Children.Add(wakeAll);
  var add=Button(UiStrings.Add,()=>app.AddFolder());add.VerticalAlignment=VerticalAlignment.Center;add.Margin=new(6,0,0,0);header.Children.Add(add);
  var undo=Button(UiStrings.Undo,()=>app.Undo());undo.VerticalAlignment=VerticalAlignment.Center;undo.Margin=new(6,0,0,0);header.Children.Add(undo);
  var updates=Button(UiStrings.CheckUpdates,async()=>await app.CheckUpdates(true));updates.VerticalAlignment=VerticalAlignment.Center;updates.Margin=new(6,0,0,0);header.Children.Add(updates);
  var shellOption=Button(UiStrings.RightClickOption,()=>app.RegisterShell());shellOption.VerticalAlignment=VerticalAlignment.Center;shellOption.Margin=new(6,0,0,0);header.Children.Add(shellOption);
  // Clears the hidden flag both through Store and on each model, saves, then rebuilds the list.
  var revealAll=Button(UiStrings.RevealHidden,()=>{foreach(var f in app.Settings.Friends){Store.SetHidden(f,false);f.HideIcon=false;}app.Save();Refresh();});revealAll.VerticalAlignment=VerticalAlignment.Center;revealAll.Margin=new(6,0,0,0);header.Children.Add(revealAll);
  // Vertical orientation with a fixed height of 125 stacks controls downward and starts a new
  // column when full.
  var options=new WrapPanel{Orientation=Orientation.Vertical,Height=125};
  Grid.SetRow(options,2);Grid.SetColumnSpan(options,2);
  void addOption(string text,Action action){var button=Button(text,action);button.Margin=new(0,6,7,6);options.Children.Add(button);}
  var auto=new System.Windows.Controls.CheckBox{Content=UiStrings.AutoDownload,IsChecked=app.Settings.AutoDownload,Foreground=Color("#6E5B4C")};auto.Click+=(_,_)=>{app.Settings.AutoDownload=auto.IsChecked==true;app.Save();};
  var startup=new System.Windows.Controls.CheckBox{Content=UiStrings.StartWithWindows,IsChecked=app.StartupEnabled,Foreground=Color("#6E5B4C")};
  // A failure to change the startup setting is shown in a message box instead of escaping the
  // click handler.
  startup.Click+=(_,_)=>{try{app.SetStartup(startup.IsChecked==true);}catch(Exception ex){WpfMessageBox.Show(ex.Message);}};
  options.Children.Add(auto);options.Children.Add(startup);
  addOption(UiStrings.Quit,()=>app.Quit());
  root.Children.Add(header);
  var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(0,0,0,16)};
  Grid.SetRow(scroll,1);list=new();scroll.Content=list;root.Children.Add(scroll);
  Grid.SetRow(options,2);root.Children.Add(options);Content=root;
  // Cancelling Closing and hiding keeps the window reusable. Visibility changes switch every row's
  // subscription, and Closed disposes the rows.
  status=Text("",11,"#98796F");Closing+=(_,e)=>{e.Cancel=true;Hide();};IsVisibleChanged+=(_,_)=>{foreach(var row in sleepRows)row.Track(IsVisible);};Closed+=(_,_)=>ClearSleepRows();
  status.TextWrapping=TextWrapping.Wrap;root.RowDefinitions.Add(new(){Height=GridLength.Auto});Grid.SetRow(status,3);root.Children.Add(status);
 }
 /// <summary>
 /// Unsubscribes every row before dropping it, so old cards stop receiving pet events.
 /// </summary>
 void ClearSleepRows(){foreach(var row in sleepRows)row.Dispose();sleepRows.Clear();}
 /// <summary>
 /// Runs a self-check on a live pet. It confirms that sleeping and waking each update the row once
 /// and that repeats send no notification. It also confirms that a hidden row stays silent,
 /// reopening resyncs, double tracking doesn't double count and a disposed row stops listening. The
 /// pet is left awake.
 /// </summary>
 internal static void VerifySleepRowSynchronization(FriendWindow pet){
  void Expect(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
  var button=new Button();
  var details=new TextBlock();
  using var row=new SleepRowBinding(pet,pet.Model.Folder,button,details);
  pet.Wake();
  // The baseline is taken after Track(true), so that call's own Update is excluded from the later
  // counts.
  row.Track(true);int updatesBeforeClick=row.Updates;
  pet.GoToSleep();
  Expect((string)button.Content=="깨우기"&&details.Text=="담요 덮고 쉬는 중","Manager missed sleep state change");
  // Passing assumes the pet raises SleepingChanged only on an actual change.
  pet.GoToSleep();Expect(row.Updates==updatesBeforeClick+1,"Repeated sleep sent duplicate state notification");
  pet.Wake();Expect((string)button.Content=="재우기"&&details.Text==pet.Model.Folder,"Manager missed direct wake state change");
  pet.Wake();Expect(row.Updates==updatesBeforeClick+2,"Repeated wake sent duplicate state notification");
  row.Track(false);int hiddenUpdateCount=row.Updates;
  pet.GoToSleep();Expect(row.Updates==hiddenUpdateCount,"Hidden manager row remained subscribed");
  row.Track(true);Expect((string)button.Content=="깨우기","Reopened manager row did not synchronize");
  // Calling Track(true) while already tracking must not add a second handler, so one wake yields
  // exactly one update.
  int repeatedOpenModelCount=row.Updates;row.Track(true);pet.Wake();
  Expect(row.Updates==repeatedOpenModelCount+1,"Manager row accumulated duplicate subscriptions");
  row.Dispose();int removedUpdateCount=row.Updates;
  pet.GoToSleep();Expect(row.Updates==removedUpdateCount,"Removed manager row remained subscribed");
  pet.Wake();
 }
 /// <summary>
 /// Disposes the old bindings before clearing the list. It then builds one card per friend from a
 /// snapshot of the list and updates the status line last.
 /// </summary>
 public void Refresh(){foreach(Button b in seasons.Children)b.Background=Color(app.Settings.BasicAppearance?"#DCE5CA":"#F2F2E9");ClearSleepRows();list.Children.Clear();foreach(var friend in app.Settings.Friends.ToArray()){
  // May be null; the card buttons use null-conditional calls, so they do nothing in that case.
  var pet=app.FindPet(friend);
  var card=new DockPanel();var border=new Border{Child=card,Padding=new(14,9,12,9),Margin=new(0,0,8,8),CornerRadius=new(12),Background=Color("#F0F1E7")};
  list.Children.Add(border);
  var art=CharacterArt.Create(friend.Character,38);art.Margin=new(0,0,14,0);DockPanel.SetDock(art,Dock.Left);card.Children.Add(art);
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};DockPanel.SetDock(buttons,Dock.Right);card.Children.Add(buttons);
  buttons.Children.Add(Button("폴더",()=>pet?.OpenFolder()));
  buttons.Children.Add(Button("바꾸기",()=>app.Edit(friend)));
  buttons.Children.Add(Button("해제",()=>app.Remove(friend)));
  // Toggles by current state; the label changes through the binding rather than in this handler.
  var sleepButton=Button("재우기",()=>{if(pet?.Sleeping==true)pet.Wake();else pet?.GoToSleep();});
  buttons.Children.Add(sleepButton);
  var info=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
  info.Children.Add(Text(System.IO.Path.GetFileName(friend.Folder),13,"#67503A",true));
  var details=Text(friend.Folder,11,"#968876");info.Children.Add(details);card.Children.Add(info);
  // Subscribes immediately only if the window is already visible.
  var row=new SleepRowBinding(pet,friend.Folder,sleepButton,details);sleepRows.Add(row);row.Track(IsVisible);
 }UpdateStatus();}
 /// <summary>
 /// Shows a fixed message when app.UpdateParade is set, otherwise app.Status followed by a fixed
 /// note.
 /// </summary>
 public void UpdateStatus(){status.Text=app.UpdateParade?"새 버전이 준비됐어요. 트레이에서 업데이트를 설치해 주세요.":app.Status+" · 파일은 친구 폴더로 이동돼요. 코스튬은 할로윈 10/24~31, 크리스마스 12/18~25에 자동으로 입어요.";}
 public static void SavePreview(string output){
  // Uses explicit shutdown mode and six sample friends, one per character index 0–5, all with the
  // same folder name.
  var app=new App{ShutdownMode=ShutdownMode.OnExplicitShutdown};for(int i=0;i<6;i++)app.Settings.Friends.Add(new(){Character=i,Folder="시험폴더"});
  // The window is never shown, so its content is moved into a Grid of the same size with the same
  // resources and measured and arranged by hand.
  var window=new ManagerWindow(app);window.Refresh();var content=(FrameworkElement)window.Content;window.Content=null;var shot=new Grid{Width=804,Height=750,Background=Color("#FAF8F0"),Resources=window.Resources};shot.Children.Add(content);shot.Measure(new(804,750));shot.Arrange(new(0,0,804,750));shot.UpdateLayout();
  // Renders at 96 DPI, so one pixel equals one device-independent unit.
  var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(804,750,96,96,PixelFormats.Pbgra32);bitmap.Render(shot);
  var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));using var file=System.IO.File.Create(output);encoder.Save(file);window.Hide();
 }
}
