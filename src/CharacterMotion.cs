/*
 * Drives a character sprite inside a Viewbox. Show turns a motion state and elapsed seconds into a
 * frame number. It then either paints that frame from SpriteAtlas onto the existing Canvas or
 * swaps in cached vector art from CharacterArt. A transform group on the Viewbox handles
 * left-facing mirroring and a breathing bob. The bob runs as a WPF animation, or as a fixed pose
 * when a sample time is given. Pose is a separate static helper that rewrites SVG elements in
 * place to match a state and frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace FileNyamNyam;

public enum Motion{Rest,Walk,Ready,Eat,Held,React,Angry,Protect,Surprised,Sleep,Right,Celebrate}

public sealed class CharacterMotion {
 /// <summary>
 /// Caches detached vector art per state and frame, so CharacterArt is built once for each pair.
 /// </summary>
 readonly Dictionary<(Motion,int),UIElement>frames=new();
 /// <summary>
 /// These are grouped in this order with the origin at bottom centre. The mirror therefore flips
 /// about the middle, and the inhale stretch grows upward from the feet.
 /// </summary>
 readonly ScaleTransform mirror=new(1,1);readonly TranslateTransform breath=new();readonly ScaleTransform inhale=new(1,1);
 /// <summary>
 /// last and lastFrame start at impossible values so the first Show always draws; revision follows
 /// SpriteAtlas.Revision.
 /// </summary>
 readonly Viewbox target;readonly int kind;bool left;bool breathing;Motion last=(Motion)(-1);int lastFrame=-1;int revision=-1;
 public CharacterMotion(Viewbox target,int kind){
  this.target=target;this.kind=kind;var group=new TransformGroup();group.Children.Add(mirror);group.Children.Add(breath);group.Children.Add(inhale);
  target.RenderTransformOrigin=new(.5,1);target.RenderTransform=group;
 }
 public void FaceLeft(bool value){
  if(left==value)return;left=value;target.RenderTransformOrigin=new(.5,1);mirror.ScaleX=value?-1:1;
 }
 public void Show(Motion state,double seconds,double?idleSeconds=null){
  // A change in atlas revision forgets the last drawn frame, so the next call repaints even if
  // state and frame are unchanged.
  if(revision!=SpriteAtlas.Revision){last=(Motion)(-1);lastFrame=-1;revision=SpriteAtlas.Revision;}
  UpdateBreathing(state,idleSeconds);
  // Sleep enlarges both the Viewbox and its canvas to 110 by 110; every other state uses 60 by 74.
  if(target.Child is Canvas root){bool sleep=state==Motion.Sleep;root.Width=target.Width=sleep?110:60;root.Height=target.Height=sleep?110:74;}
  // Sleep alternates two frames every 0.8 s; other states cycle six frames at 12, 10 or 8 per
  // second. Example: Walk at 1.3 s gives (int)10.4 % 6 = 4.
  int frame=state==Motion.Sleep?(int)(seconds/.8)%2:(int)(seconds*(state==Motion.Held?12:state==Motion.Eat?10:8))%6;
  // With the atlas, frames are remapped; Walk's 4 picks index 4 of {0,1,2,1,0,2}, which is 0.
  if(SpriteAtlas.Available)frame=state switch{
   Motion.Rest or Motion.Ready or Motion.React or Motion.Angry=>0,
   Motion.Walk=>new[]{0,1,2,1,0,2}[frame],
   Motion.Eat=>frame<3?0:3,
   Motion.Held=>frame%2,
   _=>frame,
  };
  // An unchanged state and frame leave the visuals untouched.
  if(state==last&&frame==lastFrame)return;
  if(SpriteAtlas.Available&&target.Child is Canvas atlas){SpriteAtlas.Apply(atlas,kind,state,frame);last=state;lastFrame=frame;return;}
  if(!frames.TryGetValue((state,frame),out var art)){
   // Detaching Child from the temporary Viewbox lets the element be re-parented into target, since
   // a WPF element can have only one parent.
   var viewbox=CharacterArt.Create(kind,60,state,frame);art=viewbox.Child;viewbox.Child=null;frames[(state,frame)]=art;
  }
  target.Child=null;target.Child=art;last=state;lastFrame=frame;
 }
 void UpdateBreathing(Motion state,double?sample){
  var standing=state is Motion.Rest or Motion.Ready or Motion.React or Motion.Angry or Motion.Surprised;
  if(sample is double sampleSeconds){
   StopBreathing();
   // presence rises from 0 to 1 and back every 2 s, matching the animation's 1 s reversing cycle.
   // At 0.5 s it is 0.5, giving Y -1.05 and ScaleY 1.0115.
   double presence=(1-Math.Cos(sampleSeconds*Math.PI*2/2))/2;
   breath.Y=standing?-2.1*presence:0;
   inhale.ScaleY=standing?1+.023*presence:1;
   return;
  }
  // The running animation is restarted only when standing changes, so repeated Show calls don't
  // reset its phase.
  if(standing==breathing)return;
  StopBreathing();
  if(!standing)return;
  breathing=true;
  var movement=new DoubleAnimation(0,-2.1,TimeSpan.FromSeconds(1)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}};
  Timeline.SetDesiredFrameRate(movement,30);
  // The clone keeps duration, reversal, easing and frame rate, so the stretch stays in step with
  // the bob.
  var inhaleAnimation=movement.Clone();inhaleAnimation.From=1;inhaleAnimation.To=1.023;
  breath.BeginAnimation(TranslateTransform.YProperty,movement);
  inhale.BeginAnimation(ScaleTransform.ScaleYProperty,inhaleAnimation);
 }
 /// <summary>
 /// Passing null removes the animation; the base values are then reset so no leftover offset
 /// remains.
 /// </summary>
 void StopBreathing(){breathing=false;breath.BeginAnimation(TranslateTransform.YProperty,null);inhale.BeginAnimation(ScaleTransform.ScaleYProperty,null);breath.Y=0;inhale.ScaleY=1;}
 public static void Pose(XElement svg,Motion state,int frame){
  // Frames 1–2 give a positive sign, 4–5 a negative one, and 0 and 3 give zero; the sign chooses
  // among the path variants written below.
  double facing=new double[]{0,1,1,0,-1,-1}[frame];
  // Iterates a snapshot because elements are removed, replaced or appended during the loop.
  foreach(var e in svg.Elements().ToArray()){
   // A missing d attribute becomes an empty string, so the comparisons below simply fail to match.
   string d=e.Attribute("d")?.Value??"";
   if(d=="M19 64l-4 4M40 64l5 3"&&(state==Motion.Walk||state==Motion.Held))e.SetAttributeValue("d",facing>0?"M19 64l-8 0M40 64l3 6":facing<0?"M19 64l-3 6M40 64l8 0":"M19 64l-5 3M40 64l5 3");
   if((d=="M27 50q3 4 6 0"||d=="m26 49 5 5 5-5Z")){
    if(state==Motion.Ready||(state==Motion.Eat&&frame<3))e.Remove();
    if(state==Motion.React)e.SetAttributeValue("d","M25 49q5 10 10 0");
    if(state==Motion.Angry)e.SetAttributeValue("d",facing>0?"M25 51q5-3 10 0":"M25 51q5 3 10 0");
    if(state==Motion.Surprised)e.SetAttributeValue("d","M28 48a3 4 0 1 0 6 0a3 4 0 1 0-6 0");
    if(state==Motion.Held)e.SetAttributeValue("d","M27 52q3-5 6 0");
   }
   if(e.Name.LocalName=="circle"&&e.Attribute("cy")?.Value=="43"){
    if(state==Motion.Eat||(state==Motion.Rest&&frame==5)){
     // Example: cx "24" in Eat frame 1 is replaced by a path starting at M22 35.
     string x=e.Attribute("cx")!.Value;e.ReplaceWith(Path($"M{int.Parse(x)-2} {(state==Motion.Eat&&frame<3?35:43)}q2-2 4 0"));
    }
   }
   if(e.Name.LocalName=="circle"&&e.Attribute("cy")?.Value=="43"){
    int x=int.Parse(e.Attribute("cx")!.Value);
    if(state==Motion.Ready||(state==Motion.Eat&&frame<3))e.SetAttributeValue("cy","35");
    if(state==Motion.React)e.ReplaceWith(Path($"M{x-2} 42q2-3 4 0"));
    if(state==Motion.Angry)svg.Add(Path(x<30?"M19 37l6 3":"M35 40l6-3"));
   }
   if(state==Motion.Walk||state==Motion.Held){
    if(d.StartsWith("M17 30"))e.SetAttributeValue("d",facing>0?"M17 30Q1 5 13 5Q24 8 25 28M34 28Q40 0 48 7Q54 17 43 31":facing<0?"M17 30Q8 0 19 4Q28 8 25 28M34 28Q28 0 40 3Q51 7 43 31":d);
    if(d.StartsWith("M16 28Q"))e.SetAttributeValue("d",facing>0?"M16 28Q0 21 4 43Q10 51 18 41M44 28Q60 34 56 53Q47 59 42 41":facing<0?"M16 28Q0 34 4 53Q13 59 18 41M44 28Q60 21 56 43Q50 51 42 41":d);
   }
  }
  if(state==Motion.Held)svg.Add(Path(""));
 }
 /// <summary>
 /// Fill defaults to "none", so generated strokes aren't filled.
 /// </summary>
 internal static XElement Path(string d,string fill=null)=>new("path",new XAttribute("d",d),new XAttribute("fill",fill??"none"));
}
