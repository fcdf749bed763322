/*
 * Debounces a stream of map view ids into a confirmed one and projects catalog points onto the
 * minimap. MinimapGeometry scales a circular minimap region defined at 1440-pixel height into a
 * crop for the actual frame. MinimapHudDetector template-matches pieces of an embedded reference
 * image in the frame's bottom-left strip, rebuilding its templates whenever the frame height
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrineVel.Platform.Windows;
using OpenCvSharp;

namespace BrineVel.App.Minimap;
internal sealed class MinimapFloorVotes {
 string? candidate; DateTimeOffset first, last; int hits;
 internal void Reset() => (candidate, last, first, hits) = (null, default, default, 0);
 internal string? Observe(string?viewId,DateTimeOffset at){
  // A null id or a timestamp not later than the last one wipes the streak; the default last is the
  // earliest time, so the first real observation passes.
  if(viewId is null||at<=last){Reset();return null;}
  if(candidate!=viewId||at-last>TimeSpan.FromSeconds(2.5)){candidate=viewId;first=at;hits=0;}
  last=at;hits++;
  // Ids seen at 0 s and 0.7 s return the id on the second call, since two hits span at least 600
  // ms; a gap over 2.5 s restarts the count.
  return hits>=2&&at-first>=TimeSpan.FromMilliseconds(600)?candidate:null;}
 internal bool Confirmed(string?currentId,DateTimeOffset now)=>candidate==currentId&&hits>=2&&last-first>=TimeSpan.FromMilliseconds(600)&&now>=last&&now-last<=TimeSpan.FromSeconds(2.5);
 /// <summary>
 /// True while some other id is building a streak seen within 2.5 s.
 /// </summary>
 internal bool PendingDifferentFloor(string?currentId,DateTimeOffset now)=>candidate!=null&&candidate!=currentId&&now>=last&&now-last<=TimeSpan.FromSeconds(2.5);
}
internal sealed record MinimapGeometry(double CenterX=218,double CenterY=246,double Radius=175){
 internal Rect?Crop(int width,int height){
  if(!double.IsFinite(CenterX+CenterY+Radius)||Radius<60||Radius>300)return null;
  double scale=height/1440.0;
  // Example: the defaults at height 1080 give scale 0.75 and a crop at X 32, Y 53 with side 262.
  var crop=new Rect((int)Math.Round((CenterX-Radius)*scale),(int)Math.Round((CenterY-Radius)*scale),(int)Math.Round(2*Radius*scale),(int)Math.Round(2*Radius*scale));
  return crop.X<0||crop.Y<0||crop.Width<100||crop.Right>width||crop.Bottom>height?null:crop;}}
internal sealed record Marker(double X,double Y,string Category,bool Approximate,int Count);
/// <summary>
/// Points that are not finite, fail Inside at 151 or lie within 22 of (175,175) are dropped; the
/// rest are bucketed into 15-pixel cells, at most 65 cells kept, each marker taking its first
/// point's position and category.
/// </summary>
internal static class Projection { internal static Marker[] Project(MapCatalogPoint[] points,double[]?pose)=>pose is null?[]:points.Where(p=>p.X is{}x&&p.Y is{}y&&double.IsFinite(x)&&double.IsFinite(y)).Select(p=>(p,t:MinimapTracker.Transform(pose,new Point2f((float)p.X!.Value,(float)p.Y!.Value))))
 .Where(p=>MinimapTracker.Inside(p.t,151)&&MinimapTracker.Distance(p.t,new Point2f(175,175))>=22).GroupBy(p=>((int)(p.t.X/15),(int)(p.t.Y/15))).Take(65).Select(g=>new Marker(g.First().t.X,g.First().t.Y,g.First().p.Category,g.Any(p=>p.p.CoordinateStatus is "screenshot_reference" or "source_map_reference"),g.Count())).ToArray();}
internal sealed class MinimapHudDetector:IDisposable{
    private readonly Mat reference;private int height;
 private readonly List<(MinimapHudAnchor Anchor,Mat Pixels)>templates=new();
 internal MinimapHudDetector(){using var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrineVel.MinimapHudReference.png")!;using var buffer=new MemoryStream();stream.CopyTo(buffer);reference=Cv2.ImDecode(buffer.ToArray(),ImreadModes.Grayscale);}
    /// <summary>
    /// At height 1080 the strip is 108 pixels tall, starts at y 972 and is at most 450 wide.
    /// </summary>
    internal static Rect SearchRegion(int width,int height)=>new(0,height-Math.Max(40,(int)Math.Ceiling(height*0.1)),Math.Min(width,(int)Math.Ceiling(height*600.0/1440)),Math.Max(40,(int)Math.Ceiling(height*0.1)));
 internal MinimapHudAnchor Detect(Mat image){
  if(image.Empty()||image.Height<480)return MinimapHudAnchor.None;
  Prepare(image.Height);using var region=new Mat(image,SearchRegion(image.Width,image.Height));using var gray=MinimapTracker.Gray(region);
  Cv2.GaussianBlur(gray,gray,new Size(3,3),.5);
  foreach(var (anchor,pixels) in templates){
   if(pixels.Width>gray.Width||pixels.Height>gray.Height)continue;
   using var result=new Mat();
   Cv2.MatchTemplate(gray,pixels,result,TemplateMatchModes.CCoeffNormed);
   Cv2.MinMaxLoc(result,out _,out double score);
   // The first template, in Prepare's order, scoring at least 0.88 decides.
   if(double.IsFinite(score)&&score>=0.88)return anchor;
  }
  return MinimapHudAnchor.None;}
 private void Prepare(int nextHeight){
  // Templates depend only on frame height, so they are rebuilt only when it changes.
  if(height==nextHeight)return;
  foreach(var template in templates)template.Pixels.Dispose();templates.Clear();height=nextHeight;
  var anchors=new[]{(MinimapHudAnchor.Operator,new Rect(38,12,70,25)),(MinimapHudAnchor.TeamVoice,new Rect(129,12,56,25)),(MinimapHudAnchor.SquadVoice,new Rect(289,12,56,25))};
  // Three reference regions at 96, 100 and 104 percent of the height ratio give nine templates.
  foreach(var scale in new[]{1.0,.96,1.04})foreach(var (anchor,source) in anchors){using var raw=new Mat(reference,source);var scaled=new Mat();double factor=height/1440.0*scale;Cv2.Resize(raw,scaled,new Size(),factor,factor,InterpolationFlags.Linear);Cv2.GaussianBlur(scaled,scaled,new Size(3,3),.5);templates.Add((anchor,scaled));}
 }

 public void Dispose(){foreach(var template in templates)template.Pixels.Dispose();reference.Dispose();}
}
