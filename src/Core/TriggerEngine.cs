/*
 * Runs level triggers against a GameWorld by turning each trigger into an instant change of W.St
 * object state, a call into the world's player, camera, colours or effects, or a timed action held
 * in one of the lists. Fire and the private FireGroup route triggers into Execute. Update(dt) must
 * be called each frame: it eases every running action toward its end value, then counts down
 * delayed spawns and timers, which fire groups again. A trigger that has its own delay is queued
 * as a spawn whose negative Group encodes the object index. Count and OnDeath triggers wait in
 * lists until OnItemChanged or FireOnDeath is called, and Reset drops every list at once.
 */
using System.Drawing;

namespace GEO_DASH.Core;

public class TriggerEngine
{
    /// <summary>
    /// The world whose St entries share indices with Level.Objects, so St[i] is the runtime state
    /// of Objects[i].
    /// </summary>
    readonly GameWorld W;
    /// <summary>
    /// Read only by the Random trigger.
    /// </summary>
    readonly Random _rnd=new();
    /// <summary>
    /// Running timed actions. Each entry keeps its target indices and the start values read at fire
    /// time, and Update recomputes absolute values from those starts.
    /// </summary>
    readonly List<ActMove> _moves=new();
    readonly List<ActRot> _rots=new();
    readonly List<ActScale> _scales=new();
    readonly List<ActAlpha> _alphas=new();
    readonly List<ActFollow> _follows=new();
    readonly List<ActArea> _areas=new();
    /// <summary>
    /// Pending delays. Group &gt;= 0 fires that group, and Group &lt; 0 runs the single object at
    /// index -Group-1.
    /// </summary>
    readonly List<ActSpawn> _spawns=new();
    readonly List<ActTimer> _timers=new();
    /// <summary>
    /// OnDeath triggers stay here until Reset, so every call to FireOnDeath fires them again.
    /// </summary>
    readonly List<TriggerData> _onDeath=new();
    /// <summary>
    /// Count triggers waiting for OnItemChanged. Non-multi entries are removed after their first
    /// match.
    /// </summary>
    readonly List<PendingCount> _counts=new();

    public TriggerEngine(GameWorld w){W=w;}

    /// <summary>
    /// Clears all ten lists. Offsets, rotations and other values already written into W.St are left
    /// as they are.
    /// </summary>
    public void Reset(){_moves.Clear();_rots.Clear();_scales.Clear();_alphas.Clear();_follows.Clear();
        _spawns.Clear();_timers.Clear();_onDeath.Clear();_counts.Clear();_areas.Clear();}

    // срабатывание самого блока-триггера
    public void Fire(LevelObject obj, int selfIndex)
    {
        // A delay above 0.0001 queues the object itself instead of running it, e.g. selfIndex 5
        // becomes Group -6. The -1 shift keeps index 0 negative and apart from group 0. Spawn is
        // excluded because it uses SpawnDelay as the wait before the group it launches.
        var t=obj.Trigger; if(t==null)return;
        if(t.SpawnDelay>0.0001 && t.Type!=TriggerType.Spawn)
        { _spawns.Add(new ActSpawn{Group=-selfIndex-1,Delay=t.SpawnDelay}); return; }
        Execute(t,obj);
    }

    void FireGroup(int group)
    {
        // Skips objects with no trigger or with Enabled off. Fired is set before a delayed trigger
        // has actually run.
        var idx=W.GroupIndices(group); if(idx==null)return;
        foreach(var i in idx){ var o=W.Level.Objects[i]; if(o.Trigger==null||!W.St[i].Enabled)continue;
            W.St[i].Fired=true;
            if(o.Trigger.SpawnDelay>0.0001) _spawns.Add(new ActSpawn{Group=-i-1,Delay=o.Trigger.SpawnDelay});
            else Execute(o.Trigger,o);
        }
    }

    /// <summary>
    /// Walks a copy because FireGroup can reach OnDeath triggers that add to _onDeath while it is
    /// being read.
    /// </summary>
    public void FireOnDeath(){foreach(var t in _onDeath.ToArray()) if(t.TargetGroup!=0)FireGroup(t.TargetGroup);}

    public void OnItemChanged(int id, int value)
    {
        // Walks a copy because FireGroup can add Count entries during the loop. With TargetCount
        // 5, a non-multi entry fires only when 5 is reported and is then removed. A multi entry
        // fires on 5, 6, 7 and later values, and stays.
        foreach(var p in _counts.ToArray())
            if(p.T.ItemId==id && (value==p.T.TargetCount || (p.T.CountMultiActivate && value>=p.T.TargetCount)))
            { FireGroup(p.T.TargetGroup); if(!p.T.CountMultiActivate) _counts.Remove(p); }
    }

    /// <summary>
    /// Dispatch on trigger type. Timed types use Dur &lt;= 0 to apply the end value at once and
    /// otherwise queue an action for Update.
    /// </summary>
    void Execute(TriggerData t, LevelObject src)
    {
        switch(t.Type)
        {
            case TriggerType.Move: case TriggerType.Keyframe:
            {
                // Move and Keyframe share this path. A missing group does nothing.
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                var a=new ActMove{Targets=idx,Dx=t.MoveX,Dy=t.MoveY,Dur=Math.Max(0,t.Duration),Ease=t.Easing,Rate=t.EaseRate,TargetGroup=t.TargetGroup};
                a.FromX=new double[idx.Count]; a.FromY=new double[idx.Count];
                // Start offsets are kept so Update sets Dx = FromX + Dx*p, which makes the move
                // relative to where the object stood at fire time.
                for(int i=0;i<idx.Count;i++){a.FromX[i]=W.St[idx[i]].Dx;a.FromY[i]=W.St[idx[i]].Dy;}
                // An instant move adds the delta. Update's timed path reaches the same end because
                // Ease at 1 is 1.
                if(a.Dur<=0){for(int i=0;i<idx.Count;i++){W.St[idx[i]].Dx+=a.Dx;W.St[idx[i]].Dy+=a.Dy;}}
                else _moves.Add(a);
                break;
            }
            case TriggerType.Rotate:
            {
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                var a=new ActRot{Targets=idx,Deg=t.Degrees,Dur=Math.Max(0,t.Duration),Ease=t.Easing,TargetGroup=t.TargetGroup};
                a.From=new double[idx.Count]; a.FromDx=new double[idx.Count]; a.FromDy=new double[idx.Count];
                // FromDx and FromDy keep each target's offset at fire time. Orbiting around a
                // centre is added to these, so earlier moves are kept.
                for(int i=0;i<idx.Count;i++){a.From[i]=W.St[idx[i]].Rot;a.FromDx[i]=W.St[idx[i]].Dx;a.FromDy[i]=W.St[idx[i]].Dy;}
                // The centre is the middle of the first centre-group object's bounds at fire time.
                // Later movement of that object does not shift it.
                if(t.CenterGroup!=0){ var ci=W.GroupIndices(t.CenterGroup);
                    if(ci!=null&&ci.Count>0){var b=W.ObjBounds(ci[0]);a.Center=new PointF(b.Left+b.Width/2f,b.Top+b.Height/2f);a.AroundCenter=true;}}
                // An instant rotation only adds Deg to Rot and never orbits, even when a centre
                // was found.
                if(a.Dur<=0){for(int i=0;i<idx.Count;i++)W.St[idx[i]].Rot+=a.Deg;} else _rots.Add(a);
                break;
            }
            case TriggerType.Scale:
            {
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                // Scale targets absolute ToX and ToY values, unlike Move, which adds a delta.
                var a=new ActScale{Targets=idx,ToX=t.ScaleX,ToY=t.ScaleY,Dur=Math.Max(0,t.Duration),Ease=t.Easing,TargetGroup=t.TargetGroup};
                a.FromX=new double[idx.Count];a.FromY=new double[idx.Count];
                for(int i=0;i<idx.Count;i++){a.FromX[i]=W.St[idx[i]].SX;a.FromY[i]=W.St[idx[i]].SY;}
                if(a.Dur<=0)foreach(var i in idx){W.St[i].SX=a.ToX;W.St[i].SY=a.ToY;} else _scales.Add(a);
                break;
            }
            case TriggerType.Alpha:
            {
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                // Fades run linearly in Update, and Easing is not read here.
                var a=new ActAlpha{Targets=idx,To=t.Opacity,Dur=Math.Max(0,t.Duration),TargetGroup=t.TargetGroup};
                a.From=new double[idx.Count];
                for(int i=0;i<idx.Count;i++)a.From[i]=W.St[idx[i]].Alpha;
                if(a.Dur<=0)foreach(var i in idx)W.St[i].Alpha=a.To; else _alphas.Add(a);
                break;
            }
            case TriggerType.Toggle:
            {
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                // Sets rather than flips Enabled. FireGroup skips disabled objects, so this also
                // gates whether they can fire.
                foreach(var i in idx) W.St[i].Enabled=t.Activate;
                break;
            }
            case TriggerType.Spawn:
                // Even with delay 0, the group fires on a later pass of Update, not inside this
                // call.
                _spawns.Add(new ActSpawn{Group=t.TargetGroup,Delay=t.SpawnDelay});break;
            case TriggerType.Stop:
                // Only actions tagged with this group are cut. Area actions, Count entries and
                // OnDeath entries are untouched.
                StopGroup(t.TargetGroup);break;
            case TriggerType.Pulse:
            {
                var col=Color.FromArgb(t.Color);
                if(t.PulseToGroup)
                {
                    var idx=W.GroupIndices(t.TargetGroup);
                    // Per-object pulse length is the sum of the three phases, e.g. 0.1 + 0.2 + 0.3
                    // gives PulseT 0.6.
                    if(idx!=null) foreach(var i in idx){W.St[i].PulseColor=col;W.St[i].PulseT=t.PulseFadeIn+t.PulseHold+t.PulseFadeOut;W.St[i].PulseScale=1;}
                }
                else W.Colors.Pulse(t.ColorChannel,col,t.PulseFadeIn,t.PulseHold,t.PulseFadeOut);
                break;
            }
            case TriggerType.Color:
                W.Colors.FadeTo(t.ColorChannel,Color.FromArgb(t.Color),t.FadeTime,t.Blending,1);break;
            case TriggerType.BgColor:
                W.Colors.FadeTo(ColorSystem.ChBg,Color.FromArgb(t.Color),t.FadeTime,false,1);break;
            case TriggerType.GroundColor:
                W.Colors.FadeTo(ColorSystem.ChGround,Color.FromArgb(t.Color),t.FadeTime,false,1);break;
            case TriggerType.Shake:
                // Duration is floored at 0.05 so a zero-length shake still runs.
                W.Cam.Shake(t.ShakeStrength,t.ShakeInterval,Math.Max(0.05,t.Duration));break;
            case TriggerType.Follow: case TriggerType.FollowPlayerY:
            {
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                // Dur <= 0 becomes 999 seconds. LastPx and LastPy start at the player's current
                // position, so only motion after firing is copied.
                _follows.Add(new ActFollow{Targets=idx,Xm=t.FollowXMod,Ym=t.FollowYMod,Dur=t.Duration<=0?999:t.Duration,PlayerY=t.Type==TriggerType.FollowPlayerY,Delay=t.FollowDelay,MaxSpeed=t.FollowMaxSpeed,LastPx=W.P1.X,LastPy=W.P1.Y,TargetGroup=t.TargetGroup});
                break;
            }
            case TriggerType.Animate:
            {
                var idx=W.GroupIndices(t.TargetGroup); if(idx==null)break;
                // Marks each target with PulseT 0.3 and queues nothing.
                foreach(var i in idx)W.St[i].PulseT=0.3;
                break;
            }
            case TriggerType.Touch:
                if(t.TargetGroup!=0)FireGroup(t.TargetGroup);break;
            case TriggerType.Count:
                // Waits in _counts until OnItemChanged reports a matching value.
                _counts.Add(new PendingCount{T=t.Clone(),Instant=false});break;
            case TriggerType.InstantCount:
            {
                int cnt=W.GetItem(t.ItemId);
                // Checked once now. With TargetCount 3, value 3 fires TargetGroup. Value 4 fires
                // GroupB unless CountMultiActivate is set, which makes it fire TargetGroup.
                bool hit = t.CountMultiActivate ? cnt>=t.TargetCount : cnt==t.TargetCount;
                if(hit) FireGroup(t.TargetGroup);
                else if(t.GroupB!=0) FireGroup(t.GroupB);
                break;
            }
            case TriggerType.Pickup:
                W.AddItem(t.ItemId,t.Count);break;
            case TriggerType.Collision:
            case TriggerType.InstantCollision:
            {
                var idxA=W.GroupIndices(t.BlockA); bool hit=false;
                // Hit when any BlockA object's ObjHit rectangle overlaps P1.Box. Only P1 is
                // tested, and both collision types check once at fire time.
                if(idxA!=null){var pb=W.P1.Box;foreach(var i in idxA){if(W.ObjHit(i).IntersectsWith(pb)){hit=true;break;}}}
                if(hit){ if(t.TargetGroup!=0)FireGroup(t.TargetGroup);}
                else if(t.GroupB!=0) FireGroup(t.GroupB);
                break;
            }
            case TriggerType.Random:
            {
                // Chance is a percentage. NextDouble*100 lies in [0,100), so 0 never picks
                // TargetGroup, 100 always does, and 30 does about 30% of the time.
                int g = _rnd.NextDouble()*100 < t.Chance ? t.TargetGroup : t.GroupB;
                if(g!=0)FireGroup(g);break;
            }
            case TriggerType.Timer:
                // Negative times are clamped to 0, and the group then fires on the next Update.
                _timers.Add(new ActTimer{T=Math.Max(0,t.TimerSeconds),Group=t.TargetGroup});break;
            case TriggerType.Camera:
                W.Cam.Static=t.CamStatic;
                W.Cam.SetOffset(t.CamOffsetX,t.CamOffsetY,t.Duration);break;
            case TriggerType.CameraZoom:
                W.Cam.SetZoom(t.CamZoom,t.Duration);break;
            case TriggerType.Song:
                // With no listener attached, the song request is dropped.
                W.OnSongTrigger?.Invoke(t.SongId,t.SongVolume,t.SongStartSec,t.SongLoop);break;
            case TriggerType.Gravity:
                // A multiplier <= 0 falls back to 1.
                W.P1.GravityMul=t.GravityMul<=0?1:t.GravityMul;
                // GravityDir 0 always flips. Any other value flips only when the player's
                // direction differs, so a matching request leaves gravity unchanged.
                if(t.GravityDir==0 || W.P1.GravityDir!=t.GravityDir) W.P1.FlipGravity();
                break;
            case TriggerType.Teleport:
                // Only Y changes. Vertical speed is kept only when TeleportSmooth is set.
                W.P1.Y=t.TeleportY; if(!t.TeleportSmooth) W.P1.VY=0;break;
            case TriggerType.OnDeath:
                _onDeath.Add(t.Clone());break;
            case TriggerType.Trail:
                W.P1.TrailOn=t.Activate;break;
            case TriggerType.HidePlayer:
                W.P1.Hidden=true;W.P2.Hidden=true;break;
            case TriggerType.ShowPlayer:
                W.P1.Hidden=false;W.P2.Hidden=false;break;
            case TriggerType.Options:
                // Mode changes only with OptChangeMode, but Mini, Mirror and DualMode are
                // overwritten on every Options trigger.
                if(t.OptChangeMode) W.P1.Mode=t.OptMode;
                W.P1.Mini=t.OptMini; W.P1.Mirror=t.OptMirror; W.DualMode=t.OptDual;break;
            case TriggerType.Checkpoint:
                W.AddCheckpoint(W.P1);break;
            case TriggerType.End:
                W.Finish();break;
            case TriggerType.Reverse:
                W.Reverse=t.Activate;break;
            case TriggerType.SpeedChange:
                // P2 takes the speed only while DualMode is on.
                W.P1.Speed=t.Speed; if(W.DualMode) W.P2.Speed=t.Speed;break;
            case TriggerType.Gradient:
                W.Fx.GradientOn=t.Activate;W.Fx.GradTop=Color.FromArgb(t.Color);W.Fx.GradBottom=Color.FromArgb(t.Color2);break;
            case TriggerType.Particles:
                // The burst starts at the source offset by 15 on each axis, or at the player if
                // src is null. Count is clamped to 1..120, and the last argument is
                // 120+FxStrength*400, e.g. strength 0.5 gives 320.
                W.Fx.Burst(src!=null?src.X+15:W.P1.X,src!=null?src.Y+15:W.P1.Y,Math.Clamp(t.Count,1,120),Color.FromArgb(t.Color),120+t.FxStrength*400);break;
            case TriggerType.Shockwave:
                // Duration is floored at 0.15 and strength is clamped to 0..1. The centre uses
                // src.X and src.Y without the +15 that Particles adds.
                W.Fx.Shock.Set(Math.Max(0.15,t.Duration),Math.Clamp(t.FxStrength,0,1));
                W.Fx.ShockX=src?.X ?? W.P1.X;W.Fx.ShockY=src?.Y ?? W.P1.Y;break;
            case TriggerType.Chromatic:
                // These effect types pass Duration and FxStrength through unclamped.
                W.Fx.Chromatic.Set(t.Duration,t.FxStrength);break;
            case TriggerType.Pixelate:
                W.Fx.Pixelate.Set(t.Duration,t.FxStrength);break;
            case TriggerType.Glitch:
                W.Fx.Glitch.Set(t.Duration,t.FxStrength);break;
            case TriggerType.InvertColor:
                W.Fx.Invert.Set(t.Duration,t.FxStrength);break;
            case TriggerType.Grayscale:
                W.Fx.Gray.Set(t.Duration,t.FxStrength);break;
            case TriggerType.Blur:
                W.Fx.Blur.Set(t.Duration,t.FxStrength);break;
            case TriggerType.Vignette:
                W.Fx.Vignette.Set(t.Duration,t.FxStrength);break;
            case TriggerType.Flash:
                // Duration is floored at 0.1 and strength is clamped to 0..1.
                W.Fx.Flash.Set(Math.Max(0.1,t.Duration),Math.Clamp(t.FxStrength,0,1));
                W.Fx.FlashColor=Color.FromArgb(t.Color);break;
            case TriggerType.Bump:
                W.Cam.Shake(t.ShakeStrength,t.ShakeInterval,Math.Max(0.12,t.Duration));
                // Bump combines a camera shake with a fixed 0.5 shockwave centred on P1.
                W.Fx.Shock.Set(Math.Max(0.2,t.Duration),0.5);W.Fx.ShockX=W.P1.X;W.Fx.ShockY=W.P1.Y;break;
            case TriggerType.TimeWarp:
                // Values <= 0 mean 1, and the result is clamped to 0.1..4, e.g. 10 becomes 4.
                W.Fx.TimeScale=Math.Clamp(t.TimeScale<=0?1:t.TimeScale,0.1,4);break;
            case TriggerType.AreaMove:case TriggerType.AreaRotate:case TriggerType.AreaScale:
            case TriggerType.AreaFade:case TriggerType.AreaTint:
                Area(t,src);break;
            case TriggerType.Sequence:
            {
                // последовательный спавн групп с шагом StepDelay
                var groups=new[]{t.TargetGroup,t.GroupB,t.CenterGroup,t.SecondaryGroup};
                double d=0;
                // Each step is at least 0.02 seconds.
                foreach(var g in groups){ if(g==0)continue; _spawns.Add(new ActSpawn{Group=g,Delay=d});d+=Math.Max(0.02,t.StepDelay);}
                break;
            }
            case TriggerType.AdvancedFollow:
                // A missing group still queues an action with an empty target list. PlayerY stays
                // false, and Dur <= 0 becomes 9999.
                _follows.Add(new ActFollow{Targets=W.GroupIndices(t.TargetGroup)??new List<int>(),Xm=t.FollowXMod,Ym=t.FollowYMod,Dur=t.Duration<=0?9999:t.Duration,Delay=t.FollowDelay,MaxSpeed=t.FollowMaxSpeed,LastPx=W.P1.X,LastPy=W.P1.Y,TargetGroup=t.TargetGroup});
                break;
            case TriggerType.CameraEdge:case TriggerType.CameraGuide:
                W.Cam.SetOffset(t.CamOffsetX,t.CamOffsetY,Math.Max(0.05,t.Duration));break;
            case TriggerType.CameraStatic:
                W.Cam.Static=t.CamStatic;break;
            case TriggerType.CameraRotate:
                // CameraRotate and RotateGameplay both write the same GameplayAngle.
                W.GameplayAngle=t.Degrees;break;
            case TriggerType.GameplayOffset:
                W.GameplayOffsetX=t.MoveX;W.GameplayOffsetY=t.MoveY;break;
            case TriggerType.RotateGameplay:
                W.GameplayAngle=t.Degrees;break;
            case TriggerType.Event:
                // The event id is recorded before the group fires.
                W.Events.Add(t.EventId);if(t.TargetGroup!=0)FireGroup(t.TargetGroup);break;
            case TriggerType.Reset:
                // Removes the event id and cuts that group's queued actions, as Stop does.
                W.Events.Remove(t.EventId);if(t.TargetGroup!=0)StopGroup(t.TargetGroup);break;
            case TriggerType.ItemEdit:
                W.AddItem(t.ItemId,t.Count);break;
            case TriggerType.PersistentItem:
                W.PersistentItems.Add(t.ItemId);break;
            case TriggerType.ItemCompare:
            {
                // A missing item reads as 0.
                int v = W.Items.TryGetValue(t.ItemId,out var iv)?iv:0;
                bool res;
                // Compare codes: 1 is >, 2 is <, 3 is >=, 4 is <=, 5 is !=, and any other value is
                // ==. With v=4, TargetCount 5 and code 2, the result is true and TrueGroup fires.
                switch(t.Compare){case 1:res=v>t.TargetCount;break;case 2:res=v<t.TargetCount;break;
                    case 3:res=v>=t.TargetCount;break;case 4:res=v<=t.TargetCount;break;case 5:res=v!=t.TargetCount;break;default:res=v==t.TargetCount;break;}
                int group = res ? t.TrueGroup : t.FalseGroup;
                if(group!=0)FireGroup(group);break;
            }
            case TriggerType.ToggleBlock:
                // Flips each target's Enabled on its own, so a mixed group stays mixed.
                foreach(var i in W.GroupIndices(t.TargetGroup)??new List<int>()) W.St[i].Enabled=!W.St[i].Enabled;
                break;
            case TriggerType.LinkVisible:
                // Alpha is set to 1 or 0 at once.
                foreach(var i in W.GroupIndices(t.TargetGroup)??new List<int>()) W.St[i].Alpha=t.Activate?1:0;
                break;
            case TriggerType.EnterEffect:
                foreach(var i in W.GroupIndices(t.TargetGroup)??new List<int>()) W.St[i].Alpha=Math.Clamp(t.Opacity,0,1);
                break;
            case TriggerType.Sfx:
                // An empty name plays "click".
                W.Sfx?.Invoke(string.IsNullOrEmpty(t.SfxName)?"click":t.SfxName); break;
            case TriggerType.EditSong:
                // SongId 0 falls back to the level's own song.
                W.OnSongTrigger?.Invoke(t.SongId!=0?t.SongId:W.Level.Settings.SongId,t.SongVolume,t.SongStartSec,t.SongLoop);break;
        }
    }

    void Area(TriggerData t, LevelObject src)
    {
        // Needs a source object, because the area is centred on it.
        if(src==null)return;
        // The radius is at least 30, so a zero AreaRadius still covers nearby objects.
        double cx=src.X+15,cy=src.Y+15,r=Math.Max(30,t.AreaRadius);
        double dur=Math.Max(0.05,t.Duration);
        var targets=new List<int>(); var fromX=new List<double>();var fromY=new List<double>();var power=new List<double>();
        for(int i=0;i<W.Level.Objects.Count;i++)
        {
            // Trigger objects, including the source, are never targets. Enabled is not checked.
            var o=W.Level.Objects[i]; if(o.Trigger!=null)continue;
            double dx=o.X+15-cx,dy=o.Y+15-cy; double dist=Math.Sqrt(dx*dx+dy*dy);
            if(dist>r)continue;
            // Power falls off linearly with distance, e.g. r=100 and dist 25 give 0.75, and dist
            // exactly r gives 0.
            targets.Add(i); fromX.Add(W.St[i].Dx); fromY.Add(W.St[i].Dy); power.Add(1-dist/r);
        }
        // Nothing in range means no action is queued.
        if(targets.Count==0)return;
        // Area actions carry no group, so Stop and Reset triggers cannot cancel them.
        _areas.Add(new ActArea{Type=t.Type,Targets=targets,FromX=fromX.ToArray(),FromY=fromY.ToArray(),Power=power.ToArray(),
            Dx=t.MoveX,Dy=t.MoveY,Deg=t.Degrees,ScaleX=t.ScaleX,ScaleY=t.ScaleY,Alpha=t.Opacity,
            Tint=Color.FromArgb(t.Color),Dur=dur,Ease=t.Easing,Rate=t.EaseRate});
    }

    void StopGroup(int group)
    {
        // Matches only positive group numbers. Delayed single triggers queued with a negative
        // Group are never removed here.
        _moves.RemoveAll(a=>a.TargetGroup==group);_rots.RemoveAll(a=>a.TargetGroup==group);
        _scales.RemoveAll(a=>a.TargetGroup==group);_alphas.RemoveAll(a=>a.TargetGroup==group);
        _follows.RemoveAll(a=>a.TargetGroup==group);
        _spawns.RemoveAll(a=>a.Group==group);_timers.RemoveAll(a=>a.Group==group);
    }

    /// <summary>
    /// Advances all running actions by dt seconds. Every list is walked backwards so RemoveAt(k)
    /// never skips an entry. Entries added during the loop land above k and wait for the next
    /// frame, unless a Stop in the same pass shortened the list under them.
    /// </summary>
    public void Update(double dt)
    {
        // области
        for(int k=_areas.Count-1;k>=0;k--)
        {
            // Dur is at least 0.05, so the division is defined.
            var a=_areas[k]; a.T+=dt;
            // The clamp keeps p in range after overshooting time. Ease returns 1 at t=1, so the
            // last frame lands on the end value.
            double p=Ease(Math.Clamp(a.T/a.Dur,0,1),a.Ease,a.Rate);
            for(int i=0;i<a.Targets.Count;i++)
            {
                var st=W.St[a.Targets[i]]; double w=a.Power[i];
                switch(a.Type)
                {
                    case TriggerType.AreaMove:
                        st.Dx=a.FromX[i]+a.Dx*p*w; st.Dy=a.FromY[i]+a.Dy*p*w; break;
                    case TriggerType.AreaRotate:
                        // Area rotation overwrites Rot from 0 instead of adding to the earlier
                        // rotation.
                        st.Rot=a.Deg*p*w; break;
                    case TriggerType.AreaScale:
                        // Scale and fade run from 1, not from captured starts. With ScaleX 2, w
                        // 0.5 and p 1, SX becomes 1.5.
                        st.SX=1+(a.ScaleX-1)*p*w; st.SY=1+(a.ScaleY-1)*p*w; break;
                    case TriggerType.AreaFade:
                        st.Alpha=1+(a.Alpha-1)*p*w; break;
                    case TriggerType.AreaTint:
                        // Keeps the tint alive for the rest of the action plus 0.1 seconds.
                        st.PulseColor=a.Tint;st.PulseT=Math.Max(st.PulseT,a.Dur-a.T+0.1);break;
                }
            }
            if(a.T>=a.Dur)_areas.RemoveAt(k);
        }
        // перемещения
        for(int k=_moves.Count-1;k>=0;k--)
        {
            var a=_moves[k]; a.T+=dt;
            double p=Ease(Math.Clamp(a.T/a.Dur,0,1),a.Ease,a.Rate);
            for(int i=0;i<a.Targets.Count;i++)
            { var st=W.St[a.Targets[i]]; st.Dx=a.FromX[i]+a.Dx*p; st.Dy=a.FromY[i]+a.Dy*p; }
            if(a.T>=a.Dur)_moves.RemoveAt(k);
        }
        // вращения
        for(int k=_rots.Count-1;k>=0;k--)
        {
            var a=_rots[k]; a.T+=dt;
            // Rotations and scales always ease with rate 2, because ActRot and ActScale carry no
            // rate.
            double p=Ease(Math.Clamp(a.T/a.Dur,0,1),a.Ease,2);
            for(int i=0;i<a.Targets.Count;i++)
            {
                int oi=a.Targets[i]; var st=W.St[oi];
                st.Rot=a.From[i]+a.Deg*p;
                if(a.AroundCenter)
                {
                    // The object's centre comes from its catalog bounds plus its fire-time offset,
                    // so earlier moves are kept.
                    var b=ObjectCatalog.Bounds(W.Level.Objects[oi]);
                    // The centre includes the offset the object had at fire time (FromDx, FromDy).
                    double ox=b.Left+b.Width/2+a.FromDx[i],oy=b.Top+b.Height/2+a.FromDy[i];
                    double ang=a.Deg*p*Math.PI/180;
                    // повернуть точку вокруг центра
                    double nx=(ox-a.Center.X)*Math.Cos(ang)-(oy-a.Center.Y)*Math.Sin(ang);
                    double ny=(ox-a.Center.X)*Math.Sin(ang)+(oy-a.Center.Y)*Math.Cos(ang);
                    // Only the change of the vector from the centre is added. With centre (0,0),
                    // object centre (10,0) and 90 degrees at p 1, nx=0 and ny=10, so Dx gains -10
                    // and Dy gains +10.
                    st.Dx=a.FromDx[i]+(nx-(ox-a.Center.X));st.Dy=a.FromDy[i]+(ny-(oy-a.Center.Y));
                }
            }
            if(a.T>=a.Dur)_rots.RemoveAt(k);
        }
        // масштабы
        for(int k=_scales.Count-1;k>=0;k--)
        {
            var a=_scales[k]; a.T+=dt;
            double p=Ease(Math.Clamp(a.T/a.Dur,0,1),a.Ease,2);
            for(int i=0;i<a.Targets.Count;i++)
            { var st=W.St[a.Targets[i]];st.SX=a.FromX[i]+(a.ToX-a.FromX[i])*p;st.SY=a.FromY[i]+(a.ToY-a.FromY[i])*p; }
            if(a.T>=a.Dur)_scales.RemoveAt(k);
        }
        // прозрачность
        for(int k=_alphas.Count-1;k>=0;k--)
        {
            // Linear, with no easing.
            var a=_alphas[k]; a.T+=dt; double p=Math.Clamp(a.T/a.Dur,0,1);
            for(int i=0;i<a.Targets.Count;i++)W.St[a.Targets[i]].Alpha=a.From[i]+(a.To-a.From[i])*p;
            if(a.T>=a.Dur)_alphas.RemoveAt(k);
        }
        // следование
        for(int k=_follows.Count-1;k>=0;k--)
        {
            var a=_follows[k]; a.T+=dt;
            double px=W.P1.X, py=W.P1.Y;
            // The player's motion since the last frame is scaled by the modifiers.
            double ddx=(px-a.LastPx)*a.Xm, ddy=(py-a.LastPy)*a.Ym;
            // Caps movement per frame and axis, e.g. MaxSpeed 300 at dt 0.016 allows 4.8. The
            // clamped remainder is not made up later because Last* still advances.
            if(a.MaxSpeed>0){double mx=a.MaxSpeed*dt;ddx=Math.Clamp(ddx,-mx,mx);ddy=Math.Clamp(ddy,-mx,mx);}
            foreach(var i in a.Targets)
            { var st=W.St[i]; if(a.PlayerY) st.Dy+=ddy; else{st.Dx+=ddx;st.Dy+=ddy;} }
            a.LastPx=px;a.LastPy=py;
            if(a.T>=a.Dur)_follows.RemoveAt(k);
        }
        // отложенные спавны
        // A fired group can stop other spawns and shorten the list, so the next index is held
        // inside it.
        for(int k=_spawns.Count-1;k>=0;k=Math.Min(k,_spawns.Count)-1)
        {
            // The delay goes down each pass until it reaches zero or below.
            var a=_spawns[k]; a.Delay-=dt;
            if(a.Delay<=0)
            {
                // Removed before firing so the fired group can queue the same group again.
                _spawns.RemoveAt(k);
                if(a.Group<0)
                {
                    // Decodes the index, e.g. -6 gives object 5. Out-of-range indices are dropped.
                    int oi=-a.Group-1; if(oi>=0&&oi<W.Level.Objects.Count)
                    { var o=W.Level.Objects[oi]; if(o.Trigger!=null)ExecuteNoDelay(o.Trigger,o);}
                }
                else FireGroup(a.Group);
            }
        }
        // Same guarded walk as spawns, since a fired group can stop timers. Group 0 expires
        // silently.
        for(int k=_timers.Count-1;k>=0;k=Math.Min(k,_timers.Count)-1)
        {
            var a=_timers[k]; a.T-=dt;
            if(a.T<=0){_timers.RemoveAt(k); if(a.Group!=0)FireGroup(a.Group);}
        }
    }

    /// <summary>
    /// SpawnDelay is zeroed on the result of Clone rather than on t. For a Spawn trigger reached
    /// through FireGroup, the delay has already passed in the queue, so this stops Execute from
    /// applying it a second time.
    /// </summary>
    void ExecuteNoDelay(TriggerData t,LevelObject o){var c=t.Clone();c.SpawnDelay=0;Execute(c,o);}

    /// <summary>
    /// Maps progress t in 0..1 to eased progress and returns 1 at t=1 for every case. EaseIn with
    /// rate 2 at 0.5 gives 0.25, and EaseOut gives 0.75. BackInOut and the elastic curves leave
    /// 0..1 for a while, so targets overshoot.
    /// </summary>
    public static double Ease(double t,EasingType e,double rate)
    {
        // A non-positive rate falls back to 2.
        if(rate<=0)rate=2;
        switch(e)
        {
            case EasingType.None:return t;
            case EasingType.EaseIn:return Math.Pow(t,rate);
            case EasingType.EaseOut:return 1-Math.Pow(1-t,rate);
            case EasingType.EaseInOut:return t<0.5?Math.Pow(t*2,rate)/2:1-Math.Pow((1-t)*2,rate)/2;
            case EasingType.SineInOut:return -(Math.Cos(Math.PI*t)-1)/2;
            case EasingType.ExponentialInOut:
                if(t<=0)return 0;if(t>=1)return 1;
                return t<0.5?Math.Pow(2,20*t-10)/2:(2-Math.Pow(2,-20*t+10))/2;
            case EasingType.BackInOut:
            {
                double c1=1.70158*1.525;
                return t<0.5?(Math.Pow(2*t,2)*((c1+1)*2*t-c1))/2:(Math.Pow(2*t-2,2)*((c1+1)*(t*2-2)+c1)+2)/2;
            }
            case EasingType.ElasticOut:
                if(t<=0)return 0;if(t>=1)return 1;
                return Math.Pow(2,-10*t)*Math.Sin((t*10-0.75)*2*Math.PI/3)+1;
            case EasingType.ElasticIn:
                if(t<=0)return 0;if(t>=1)return 1;
                return -Math.Pow(2,10*t-10)*Math.Sin((t*10-10.75)*2*Math.PI/3);
            case EasingType.ElasticInOut:
                if(t<=0)return 0;if(t>=1)return 1;
                return t<0.5?-(Math.Pow(2,20*t-10)*Math.Sin((20*t-11.125)*2*Math.PI/4.5))/2
                            :Math.Pow(2,-20*t+10)*Math.Sin((20*t-11.125)*2*Math.PI/4.5)/2+1;
            case EasingType.BounceOut:return BounceOut(t);
            case EasingType.BounceIn:return 1-BounceOut(1-t);
            case EasingType.BounceInOut:return t<0.5?(1-BounceOut(1-2*t))/2:(1+BounceOut(2*t-1))/2;
            default:return t;
        }
    }
    /// <summary>
    /// Four parabolic segments that reach 1 at t=1. BounceIn and BounceInOut are mirrors of this
    /// curve.
    /// </summary>
    static double BounceOut(double t)
    {
        const double n1=7.5625,d1=2.75;
        if(t<1/d1)return n1*t*t;if(t<2/d1){t-=1.5/d1;return n1*t*t+0.75;}
        if(t<2.5/d1){t-=2.25/d1;return n1*t*t+0.9375;}t-=2.625/d1;return n1*t*t+0.984375;
    }

    /// <summary>
    /// Display text per type. Any type not listed shows its enum name.
    /// </summary>
    public static string Label(TriggerType t)=>t switch
    {
        TriggerType.Move=>"Move — двигать группу", TriggerType.Rotate=>"Rotate — вращать",
        TriggerType.Scale=>"Scale — масштаб", TriggerType.Alpha=>"Alpha — прозрачность",
        TriggerType.Toggle=>"Toggle — вкл/выкл группу", TriggerType.Spawn=>"Spawn — запустить группу",
        TriggerType.Stop=>"Stop — остановить группу", TriggerType.Pulse=>"Pulse — пульс цветом",
        TriggerType.Color=>"Color — цвет канала", TriggerType.BgColor=>"BG — цвет фона",
        TriggerType.GroundColor=>"Ground — цвет земли", TriggerType.Shake=>"Shake — тряска камеры",
        TriggerType.Follow=>"Follow — следовать за игроком", TriggerType.FollowPlayerY=>"Follow Player Y",
        TriggerType.Animate=>"Animate — анимация", TriggerType.Touch=>"Touch — по касанию",
        TriggerType.Count=>"Count — по счётчику", TriggerType.InstantCount=>"Instant Count",
        TriggerType.Pickup=>"Pickup — выдать предмет", TriggerType.Collision=>"Collision — столкновение",
        TriggerType.InstantCollision=>"Instant Collision", TriggerType.Random=>"Random — случайно",
        TriggerType.Timer=>"Timer — таймер", TriggerType.Camera=>"Camera — смещение камеры",
        TriggerType.CameraZoom=>"Camera Zoom", TriggerType.Song=>"Song — музыка по ID",
        TriggerType.Gravity=>"Gravity — гравитация", TriggerType.Teleport=>"Teleport — телепорт игрока",
        TriggerType.OnDeath=>"On Death — при смерти", TriggerType.Trail=>"Trail — след",
        TriggerType.HidePlayer=>"Hide Player", TriggerType.ShowPlayer=>"Show Player",
        TriggerType.Options=>"Options — режим/мини/дуал", TriggerType.Checkpoint=>"Checkpoint",
        TriggerType.End=>"End — конец уровня", TriggerType.Reverse=>"Reverse — обратный ход",
        TriggerType.Keyframe=>"Keyframe", TriggerType.SpeedChange=>"Speed — сменить скорость",
        TriggerType.Gradient=>"Gradient — градиент на фоне", TriggerType.Particles=>"Particles — частицы",
        TriggerType.Shockwave=>"Shock Wave — ударная волна", TriggerType.Chromatic=>"Chromatic — цветные края",
        TriggerType.Pixelate=>"Pixelate — крупные пиксели", TriggerType.Glitch=>"Glitch — глюк картинки",
        TriggerType.InvertColor=>"Invert — инверсия цветов", TriggerType.Grayscale=>"Grayscale — чёрно-белое",
        TriggerType.Blur=>"Blur — размытие", TriggerType.Vignette=>"Vignette — тёмные края",
        TriggerType.Flash=>"Flash — вспышка", TriggerType.Bump=>"Bump — толчок камеры",
        TriggerType.TimeWarp=>"Time Warp — скорость времени", TriggerType.AreaMove=>"Area Move — двигать всё вокруг",
        TriggerType.AreaRotate=>"Area Rotate — вращать вокруг", TriggerType.AreaScale=>"Area Scale — масштаб вокруг",
        TriggerType.AreaFade=>"Area Fade — прозрачность вокруг", TriggerType.AreaTint=>"Area Tint — подкрасить вокруг",
        TriggerType.Sequence=>"Sequence — цепочка групп", TriggerType.AdvancedFollow=>"Adv. Follow — умное следование",
        TriggerType.CameraEdge=>"Camera Edge — край камеры", TriggerType.CameraGuide=>"Camera Guide — подсказка камере",
        TriggerType.CameraStatic=>"Camera Static — камера стоит", TriggerType.CameraRotate=>"Camera Rotate — поворот камеры",
        TriggerType.Event=>"Event — событие", TriggerType.Reset=>"Reset — сброс события",
        TriggerType.ItemEdit=>"Item Edit — изменить счётчик", TriggerType.ItemCompare=>"Item Compare — сравнить счётчик",
        TriggerType.PersistentItem=>"Persistent — счётчик не сбрасывать",
        TriggerType.ToggleBlock=>"Toggle Block — переключить блоки", TriggerType.LinkVisible=>"Link Visible — показать связку",
        TriggerType.EnterEffect=>"Enter Effect — появление",
        TriggerType.Sfx=>"SFX — звук", TriggerType.EditSong=>"Edit Song — правка музыки",
        TriggerType.GameplayOffset=>"Gameplay Offset — сдвиг поля",
        TriggerType.RotateGameplay=>"Rotate Gameplay — поворот поля",
        _=>t.ToString() };

    // ---- классы действий ----
    class ActMove{public List<int> Targets;public double[] FromX,FromY;public double Dx,Dy,Dur,T;public EasingType Ease;public double Rate;public int TargetGroup;}
    /// <summary>
    /// From holds Rot at fire time. Center stays fixed for the action's life.
    /// </summary>
    class ActRot{public List<int> Targets;public double[] From;public double Deg,Dur,T;public EasingType Ease;
        public PointF Center;public bool AroundCenter;public double[] FromDx,FromDy;public int TargetGroup;}
    class ActScale{public List<int> Targets;public double[] FromX,FromY;public double ToX,ToY,Dur,T;public EasingType Ease;public int TargetGroup;}
    class ActAlpha{public List<int> Targets;public double[] From;public double To,Dur,T;public int TargetGroup;}
    /// <summary>
    /// Delay is stored on each entry, but the Update loop does not read it.
    /// </summary>
    class ActFollow{public List<int> Targets;public double Xm,Ym,Dur,T,LastPx,LastPy;public bool PlayerY;public double Delay,MaxSpeed;public int TargetGroup;}
    /// <summary>
    /// Power holds each target's distance weight.
    /// </summary>
    class ActArea{public TriggerType Type;public List<int> Targets;public double[] FromX,FromY,Power;
        public double Dx,Dy,Deg,ScaleX,ScaleY,Alpha,Dur,T,Rate;public Color Tint;public EasingType Ease;}
    /// <summary>
    /// The sign of Group selects the target: a group number when zero or positive, an encoded
    /// object index when negative.
    /// </summary>
    class ActSpawn{public int Group;public double Delay;}
    /// <summary>
    /// T counts down to zero.
    /// </summary>
    class ActTimer{public double T;public int Group;}
    class PendingCount{public TriggerData T;public bool Instant;}
}
