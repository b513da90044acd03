/*
 * Chooses one of five fixed screen quality levels, starting at index 2, from each frame's delivery
 * time, capture time and size. One oversized or very late frame, or a Congested call, steps down
 * at once, and two slow frames in a row also step down. Ten fast frames in a row step up one
 * level, but only five seconds or more after the last change.
 */
namespace Hive.Core;
/// <summary>A selectable remote-screen quality level.</summary>
public sealed record ScreenQuality(byte Id,string Name,int MaxWidth,int JpegQuality,int FramesPerSecond)
{
 /// <summary>
 /// At 6 FPS the interval is about 166.7 ms.
 /// </summary>
 public TimeSpan Interval=>TimeSpan.FromSeconds(1.0/FramesPerSecond);
}
/// <summary>Adjusts within 35–82 JPEG quality and 2–10 FPS bounds.</summary>
public sealed class AdaptiveScreenQuality(TimeProvider clock=null!)
{
 private readonly TimeProvider _clock=clock??TimeProvider.System;
 public static readonly IReadOnlyList<ScreenQuality> Levels=Array.AsReadOnly(new[]{new ScreenQuality(0,"Low bandwidth",640,35,2),new ScreenQuality(1,"Economy",960,45,4),new ScreenQuality(2,"Balanced",1280,60,6),new ScreenQuality(3,"Clear",1600,72,8),new ScreenQuality(4,"High detail",1920,82,10)});
 /// <summary>
 /// The timestamp comes from the same clock as _clock, so the five-second hold also applies after
 /// construction.
 /// </summary>
 private int _level=2,_good,_bad; private long _lastChange=(clock??TimeProvider.System).GetTimestamp();
 public ScreenQuality Current=>Levels[_level];
 public void Congested()
 {
  _level=Math.Max(0,_level-1);_good=_bad=0;_lastChange=_clock.GetTimestamp();
 }
 public void Observe(TimeSpan delivered,TimeSpan captured,int bytes)
 {
  if(delivered<TimeSpan.Zero||captured<TimeSpan.Zero||bytes<0)throw new ArgumentOutOfRangeException(nameof(delivered));
  if(delivered.TotalMilliseconds>1500||bytes>ScreenFrameCodec.MaximumJpegBytes){
   Congested();return;}
  // At level 2, a capture over 250 ms (1.5 × 166.7) counts as bad even when delivery is fast.
  if(delivered.TotalMilliseconds>650||captured>Current.Interval*1.5){_good=0;if(++_bad>=2)Congested();return;}
  // A good frame needs delivery under 300 ms and capture under about 116.7 ms at level 2; frames
  // in between reset the good streak without counting as bad.
  _bad=0;if(delivered.TotalMilliseconds<300&&captured<Current.Interval*0.7)_good++;else _good=0;
  if(_good>=10&&_level<Levels.Count-1&&_clock.GetElapsedTime(_lastChange)>=TimeSpan.FromSeconds(5)){_level++;_bad=_good=0;_lastChange=_clock.GetTimestamp();}
 }
}
