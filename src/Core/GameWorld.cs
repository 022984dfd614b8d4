/*
 * Runs one play session of a level: Init copies a LevelData into per-object ObjState slots, builds
 * a spatial index and resets everything through Restart, and Update is then called once per frame.
 * Update advances effects, colors and triggers, then moves each active player through StepPlayer,
 * which integrates motion, resolves solids and bounds and then reacts to touched objects. After
 * that it fires X-ordered triggers and updates progress and the camera. Objects are addressed by
 * index into Level.Objects and St in parallel, so both must keep the same length. Death and
 * finishing are latched flags that halt simulation until Restart clears them.
 */
using System.Drawing;

namespace GEO_DASH.Core;

public class GameWorld
{
    /// <summary>
    /// Runtime state per level object, indexed in parallel with Level.Objects; Init replaces the
    /// array and Restart resets each entry in place.
    /// </summary>
    public ObjState[] St = Array.Empty<ObjState>();
    public LevelData Level = null!;
    public Player P1 = new();
    public Player P2 = new() { PlayerIndex = 1 };
    public bool DualMode;
    public bool Reverse;
    public readonly ScreenFx Fx = new();
    public readonly HashSet<int> Events = new();           // глобальные флаги-блоки
    public readonly HashSet<int> PersistentItems = new();  // предметы, переживающие рестарт
    public ColorSystem Colors = new();
    public Camera Cam = new();
    public TriggerEngine Trig = null!;

    /// <summary>
    /// RoofY is the upper limit enforced by ResolveBounds and SpiderTeleport; Init replaces
    /// RightEdge with the level's own edge, and Update divides P1.X by it to get Progress.
    /// </summary>
    public double Time, Progress, RoofY = 900, RightEdge = 1200;
    public int Attempts = 1;
    public bool Finished, Dead, Platformer, Practice;
    public bool NoClipCheat;
    public int CoinsGot;
    /// <summary>
    /// GroundY is the lower play limit; DeathTimer counts scaled time since death and advances only
    /// while Dead.
    /// </summary>
    public double GroundY = 0, DeathTimer;
    /// <summary>
    /// In practice mode Restart resumes from the last entry; Restart never clears this list, so
    /// entries outlive attempts.
    /// </summary>
    public List<Checkpoint> Checkpoints = new();
    public double GameplayOffsetX, GameplayOffsetY, GameplayAngle;

    // глобальное состояние контейнеров предметов
    public readonly Dictionary<int, int> Items = new();
    public readonly HashSet<int> CoinsCollected = new();
    /// <summary>
    /// Optional host hooks, each invoked with ?. so a null hook is skipped; Sfx receives keys such
    /// as "death", "win", "orb", "coin" and "portal".
    /// </summary>
    public Action<string>? Sfx;
    public Action<int, double, double, bool>? OnSongTrigger;
    public Action? OnDeathEvent, OnFinishEvent;

    // индексация объектов по X-сетке (ячейка 120)
    private const int Cell = 120;
    /// <summary>
    /// Static objects bucketed by Floor(x / Cell); an object is listed in every cell its bounds
    /// span.
    /// </summary>
    private readonly Dictionary<int, List<int>> _grid = new();
    /// <summary>
    /// Objects in groups that triggers can move; they are kept out of _grid and added to every
    /// Candidates result instead.
    /// </summary>
    private readonly List<int> _dynamic = new();
    private readonly Dictionary<int, List<int>> _groups = new();
    /// <summary>
    /// Trigger object indices sorted by X; _trigPtr marks the first one FireTriggersByX has not yet
    /// passed in this attempt.
    /// </summary>
    private List<int> _triggerOrder = new();
    private int _trigPtr;
    /// <summary>
    /// Reused result buffer for Candidates; a caller that may query again while iterating must copy
    /// it first.
    /// </summary>
    private readonly List<int> _scratch = new();
    /// <summary>The ids already in _scratch, so an object spanning several cells is listed once.</summary>
    private readonly HashSet<int> _seen = new();
    /// <summary>
    /// One spider request per player, cleared at the start of each StepPlayer and possibly filled
    /// by Player.Integrate.
    /// </summary>
    private SpiderRequest _spider1, _spider2;

    /// <summary>
    /// Order matters: St must exist before BuildIndex marks dynamic objects, and Trig must exist
    /// before Restart calls Trig.Reset.
    /// </summary>
    public void Init(LevelData lv, bool practice = false)
    {
        Level = lv; Practice = practice;
        St = new ObjState[lv.Objects.Count];
        for (int i = 0; i < St.Length; i++) St[i] = new ObjState();
        Colors.Init(lv);
        Trig = new TriggerEngine(this);
        BuildIndex();
        RightEdge = lv.RightEdge();
        Reverse = lv.Settings.ReverseGameplay;
        Platformer = lv.Settings.PlatformerFreeMove;
        Restart(true);
    }

    /// <summary>
    /// Three passes: record group membership and trigger indices, find groups targeted by moving
    /// triggers, then put each object either in the dynamic list or in grid cells. Example with
    /// Cell 120: static bounds from x 100 to 250 land in cells 0, 1 and 2.
    /// </summary>
    private void BuildIndex()
    {
        _grid.Clear(); _dynamic.Clear(); _groups.Clear(); _triggerOrder.Clear();
        for (int i = 0; i < Level.Objects.Count; i++)
        {
            var o = Level.Objects[i];
            foreach (int g in o.Groups)
            {
                if (!_groups.TryGetValue(g, out var gl)) _groups[g] = gl = new();
                gl.Add(i);
            }
            if (ObjectCatalog.Get(o.TypeId).Kind == ObjKind.Trigger) _triggerOrder.Add(i);
        }
        // группы, которые триггеры двигают/вращают/масштабируют
        var movedGroups = new HashSet<int>();
        foreach (var o in Level.Objects)
        {
            if (o.Trigger == null) continue;
            var t = o.Trigger;
            if (t.Type is TriggerType.Move or TriggerType.Rotate or TriggerType.Scale or TriggerType.Alpha or TriggerType.Follow or TriggerType.Pickup or TriggerType.Keyframe)
            {
                if (t.TargetGroup != 0) movedGroups.Add(t.TargetGroup);
                if (t.CenterGroup != 0) movedGroups.Add(t.CenterGroup);
            }
        }
        for (int i = 0; i < Level.Objects.Count; i++)
        {
            var o = Level.Objects[i];
            bool dyn = false;
            foreach (int g in o.Groups) if (movedGroups.Contains(g)) { dyn = true; break; }
            // A dynamic object never enters the grid, because its position can change after
            // indexing.
            if (dyn) { _dynamic.Add(i); St[i].Dynamic = true; continue; }
            var b = ObjectCatalog.Bounds(o);
            // Min and Max handle a rectangle whose Left exceeds Right, such as one with a negative
            // width.
            int c0 = (int)Math.Floor(Math.Min(b.Left, b.Right) / Cell), c1 = (int)Math.Floor(Math.Max(b.Left, b.Right) / Cell);
            for (int c = c0; c <= c1; c++)
            {
                if (!_grid.TryGetValue(c, out var l)) _grid[c] = l = new();
                l.Add(i);
            }
        }
        // Sorting by X lets FireTriggersByX walk the triggers with one forward-only pointer.
        _triggerOrder.Sort((a, b) => Level.Objects[a].X.CompareTo(Level.Objects[b].X));
    }

    /// <summary>
    /// Returns the stored list itself, or null for a group no object belongs to.
    /// </summary>
    public List<int>? GroupIndices(int g) => _groups.TryGetValue(g, out var l) ? l : null;

    // ---------------- рестарт / инициализация ----------------
    public void Restart(bool full = false)
    {
        // Resets all per-attempt state; only a full restart sets Attempts back to 1, and Restart
        // itself never increments it.
        Dead = false; Finished = false; Time = 0; Progress = 0; DeathTimer = 0;
        for (int i = 0; i < St.Length; i++)
        {
            var s = St[i];
            s.Dx = s.Dy = 0; s.Rot = 0; s.SX = s.SY = 1; s.Alpha = 1; s.Enabled = true; s.Fired = false;
            s.PulseColor = null; s.PulseScale = 1; s.Collected = false;
        }
        // глобальные предметы сохраняем между рестартами, остальные сбрасываем
        var keep = new Dictionary<int, int>();
        // Only PersistentItems keys that already hold a value are carried over; every other
        // counter becomes absent, which GetItem reads as 0.
        foreach (var k in PersistentItems) if (Items.TryGetValue(k, out var v)) keep[k] = v;
        Items.Clear();
        foreach (var kv in keep) Items[kv.Key] = kv.Value;
        Fx.Reset();
        Events.Clear();
        GameplayOffsetX = GameplayOffsetY = GameplayAngle = 0;
        Colors.Init(Level);
        Trig.Reset();
        _trigPtr = 0;
        CoinsGot = 0; CoinsCollected.Clear();
        DualMode = Level.Settings.StartDual;
        Reverse = Level.Settings.ReverseGameplay;
        // Default spawn point, used when there is no practice checkpoint to resume from.
        double y0 = 15, x0 = 0;
        if (Practice && Checkpoints.Count > 0)
        {
            // The newest checkpoint wins: its player state and Time are restored, and _trigPtr
            // skips every trigger left of the checkpoint so those triggers do not fire when play
            // resumes.
            var cp = Checkpoints[^1];
            P1.Reset(cp.X, cp.Y, Level.Settings); P1.VY = cp.VY; P1.GravityDir = cp.GravityDir;
            P1.Mode = cp.Mode; P1.Speed = cp.Speed; P1.Mini = cp.Mini; P1.Mirror = cp.Mirror;
            DualMode = cp.Dual; Time = cp.Time;
            while (_trigPtr < _triggerOrder.Count && Level.Objects[_triggerOrder[_trigPtr]].X < cp.X) _trigPtr++;
        }
        else P1.Reset(x0, y0, Level.Settings);
        // P2 starts 240 units above P1 only when dual mode is active here, and always with the
        // opposite gravity direction.
        P2.Reset(P1.X, P1.Y + (DualMode ? 240 : 0), Level.Settings);
        P2.GravityDir = -P1.GravityDir; P2.PlayerIndex = 1;
        Cam.Reset(P1.X, P1.Y);
        if (full) Attempts = 1;
    }

    public void Die(Player p)
    {
        // Ignored once dead or finished, so several hazards in one step cause a single death;
        // NoClipCheat turns the call into a no-op.
        if (Dead || Finished) return;
        if (NoClipCheat) return;          // чит: нельзя разбиться
        Dead = true; DeathTimer = 0;
        // Lava state is cleared on both players so the next attempt begins with no accumulated
        // lava time.
        P1.LavaTime = 0; P1.InLava = false; P1.InLiquid = false;
        P2.LavaTime = 0; P2.InLava = false; P2.InLiquid = false;
        Sfx?.Invoke("death");
        Trig.FireOnDeath();
        OnDeathEvent?.Invoke();
    }

    public void Finish()
    {
        if (Finished) return;
        // Progress is forced to 1 wherever the finish object sits.
        Finished = true; Progress = 1;
        Sfx?.Invoke("win");
        OnFinishEvent?.Invoke();
    }

    // ---------------- основной шаг ----------------
    public void Update(double dt, PlayerInput i1, PlayerInput i2)
    {
        // Effects advance on unscaled time before their time scale is read; everything after uses
        // the scaled dt. Example: TimeScale 0.5 turns a 0.016 s frame into 0.008 s, and any scale
        // is clamped to 0.1..4.
        Fx.Update(dt);
        dt *= Math.Clamp(Fx.TimeScale, 0.1, 4.0);
        // While dead only DeathTimer runs, and while finished only Time does; players and triggers
        // stay frozen.
        if (Dead) { DeathTimer += dt; return; }
        if (Finished) { Time += dt; return; }
        Time += dt;
        Colors.Update(dt);
        Trig.Update(dt);

        StepPlayer(P1, dt, i1, ref _spider1);
        // The second player moves only in dual mode and reads the second input only when the level
        // is set to two players.
        if (DualMode) StepPlayer(P2, dt, DualInput(i1, i2), ref _spider2);

        // Position-based triggers follow P1 alone.
        FireTriggersByX(P1.X);
        // Max(1, …) guards against dividing by zero when the level has no width. A finish reached
        // in this step keeps the 1 that Finish set.
        if (!Finished) Progress = Math.Clamp(P1.X / Math.Max(1, RightEdge), 0, 1);
        Cam.Follow(P1, dt, GroundY, RoofY);

        // Orb and pad pulses count down on scaled time; when one expires, its color override and
        // scale go back to neutral, which also ends a pad's cooldown.
        foreach (var s in St)
            if (s.PulseT > 0) { s.PulseT -= dt; if (s.PulseT <= 0) { s.PulseColor = null; s.PulseScale = 1; } }
    }

    private PlayerInput DualInput(PlayerInput i1, PlayerInput i2) => Level.Settings.TwoPlayer ? i2 : i1;

    private void StepPlayer(Player p, double dt, PlayerInput inp, ref SpiderRequest sreq)
    {
        // Platformer levels steer by MoveX clamped to -1..1; otherwise the player auto-runs right,
        // or left in reverse gameplay.
        double dir = Platformer ? Math.Clamp(inp.MoveX, -1, 1) : (Reverse ? -1 : 1);
        double vx = p.SpeedUnits * dir;
        double prevX = p.X, prevY = p.Y;
        p.X += vx * dt;
        sreq = default;
        // Worm phasing is decided at the new X, before vertical motion, and counts only
        // phase-capable solids.
        p.NoClipWorm = p.Mode == GameMode.Worm && OverlapSolid(p, onlyPhase: true);
        // Integrate may fill sreq to request a spider teleport, which runs only after Y has moved.
        p.Integrate(dt, inp, ref sreq);
        p.Y += p.VY * dt;
        if (sreq.Requested) SpiderTeleport(p);

        // Solids resolve first and may end the step with a death; ground and roof clamps follow,
        // then object contact.
        ResolveSolids(p, prevX, prevY);
        if (Dead) return;
        ResolveBounds(p);
        TouchObjects(p, inp);
        // лава: смерть после 5 с пребывания, вне лавы время постепенно спадает
        if (p.InLava)
        {
            // The sound plays only on the step where lava time starts from zero. Outside lava the
            // time drains at 0.8 per second, so 2 s of lava time clears after 2.5 s.
            bool first = p.LavaTime <= 0;
            p.LavaTime += dt;
            if (first) Sfx?.Invoke("orb");
            if (p.LavaTime >= Phys.LavaSeconds) { Die(p); return; }
        }
        else if (p.LavaTime > 0) p.LavaTime = Math.Max(0, p.LavaTime - dt * 0.8);
        p.UpdateRotation(dt);
        // след волны
        if (p.Mode == GameMode.Wave && p.TrailOn)
        {
            // A point is appended every step; once the trail exceeds 900 points, the oldest 200
            // are dropped, leaving 700.
            p.WaveTrail.Add(new PointF((float)p.X, (float)p.Y));
            if (p.WaveTrail.Count > 900) p.WaveTrail.RemoveRange(0, 200);
        }
    }

    // ---------------- геометрия объектов ----------------
    public RectangleF ObjHit(int i)
    {
        // The hitbox uses the object's scale multiplied by the runtime factors, e.g. ScaleX 2 with
        // SX 0.5 gives 1, and is shifted by the runtime offset.
        var o = Level.Objects[i]; var s = St[i];
        return ObjectCatalog.Hitbox(o, o.ScaleX * s.SX, o.ScaleY * s.SY, s.Dx, s.Dy);
    }

    public RectangleF ObjBounds(int i)
    {
        // The full drawn rectangle rather than the hitbox: catalog width and height times the
        // combined scale, anchored at the offset position.
        var o = Level.Objects[i]; var s = St[i];
        var d = ObjectCatalog.Get(o.TypeId);
        double sx = o.ScaleX * s.SX, sy = o.ScaleY * s.SY;
        return new RectangleF((float)(o.X + s.Dx), (float)(o.Y + s.Dy), (float)(d.W * sx), (float)(d.H * sy));
    }

    public List<int> Candidates(RectangleF r)
    {
        // The buffer is shared, so each call wipes the previous result; _seen stops an object that
        // spans several cells from being listed twice.
        _scratch.Clear(); _seen.Clear();
        // Scans one extra cell on each side of those the rectangle covers. Example: a query from x
        // 130 to 200 covers cell 1, so cells 0 through 2 are scanned.
        int c0 = (int)Math.Floor(r.Left / Cell) - 1, c1 = (int)Math.Floor(r.Right / Cell) + 1;
        for (int c = c0; c <= c1; c++)
            if (_grid.TryGetValue(c, out var l))
                foreach (int id in l) if (St[id].Enabled && _seen.Add(id)) _scratch.Add(id);
        // Dynamic entries are never in _grid, so they cannot repeat a grid hit.
        foreach (int id in _dynamic) if (St[id].Enabled) _scratch.Add(id);
        return _scratch;
    }

    // ---------------- коллизии с твёрдыми объектами ----------------
    private bool OverlapSolid(Player p, bool onlyPhase)
    {
        // The box shrinks by 2 on every side, so a bare touch does not count as an overlap.
        var r = p.Box; r.Inflate(-2, -2);
        foreach (int i in Candidates(r))
        {
            var d = ObjectCatalog.Get(Level.Objects[i].TypeId);
            if (!d.Solid) continue;
            if (onlyPhase && !d.WormPhase) continue;
            if (ObjHit(i).IntersectsWith(r)) return true;
        }
        return false;
    }

    private void ResolveSolids(Player p, double prevX, double prevY)
    {
        bool worm = p.Mode == GameMode.Worm;
        p.OnGround = false; p.OnCeiling = false;
        var pr = p.Box;
        // Iterates over a copy so the loop does not depend on the shared Candidates buffer staying
        // unchanged.
        foreach (int i in new List<int>(Candidates(pr)))
        {
            var d = ObjectCatalog.Get(Level.Objects[i].TypeId);
            if (!d.Solid) continue;
            var hr = ObjHit(i);
            // Re-read on each pass, because an earlier block may already have moved the player.
            pr = p.Box;
            if (!hr.IntersectsWith(pr)) continue;
            // Phase-capable solids never push a worm; they only mark it as phasing.
            if (worm && d.WormPhase) { p.NoClipWorm = true; continue; }
            // разрешение: по наименьшему перекрытию
            double ox1 = pr.Right - hr.Left, ox2 = hr.Right - pr.Left;
            double penX = Math.Min(ox1, ox2);
            double prevBottom = prevY - p.Size / 2, prevTop = prevY + p.Size / 2;
            // A 0.6 tolerance lets a player resting exactly on a face still count as arriving from
            // that side.
            // The world is Y-up, so a block's upper face is hr.Bottom and its lower face hr.Top.
            bool fromAbove = prevBottom >= hr.Bottom - 0.6, fromBelow = prevTop <= hr.Top + 0.6;
            // Only these modes die when they strike a face on the side opposite their gravity at a
            // vertical speed above 40; other modes just stop against it.
            bool speedPen = p.Mode is GameMode.Cube or GameMode.Ball or GameMode.Robot or GameMode.Spider;
            // Landing on the upper face snaps the player's bottom onto it; with positive
            // GravityDir that face is ground, otherwise it is a ceiling.
            if (fromAbove && p.VY <= 0.0001)
            {
                if (p.GravityDir < 0 && speedPen && Math.Abs(p.VY) > 40) { Die(p); return; }
                p.Y = hr.Bottom + p.Size / 2; p.VY = 0;
                if (p.GravityDir > 0) { p.OnGround = true; p.RobotJumping = false; }
                else p.OnCeiling = true;
            }
            else if (fromBelow && p.VY >= -0.0001)
            {
                // One-way platforms let the player pass when approached from below.
                if (d.TopOnly) continue;
                if (p.GravityDir > 0 && speedPen && Math.Abs(p.VY) > 40) { Die(p); return; }
                // Mirror case: the player's top is snapped to the block's lower face, which counts
                // as ground only under flipped gravity.
                p.Y = hr.Top - p.Size / 2; p.VY = 0;
                if (p.GravityDir < 0) { p.OnGround = true; p.RobotJumping = false; }
                else p.OnCeiling = true;
            }
            else if (d.TopOnly)
            {
                continue; // односторонний блок (платформа) — не блокирует боковые сквозь него
            }
            else if (penX > 1.5)
            {
                // удар в бок
                Die(p); return;
            }
        }
    }

    private void ResolveBounds(Player p)
    {
        // Ground and roof are hard limits, and GravityDir decides which one counts as ground.
        // Touching the ground is fatal in wave mode, while the roof only clamps.
        double hs = p.Size / 2;
        if (p.Y - hs < GroundY)
        {
            p.Y = GroundY + hs; p.VY = 0;
            if (p.GravityDir > 0) { p.OnGround = true; p.RobotJumping = false; }
            else p.OnCeiling = true;
            if (p.Mode == GameMode.Wave) Die(p);
        }
        if (p.Y + hs > RoofY)
        {
            p.Y = RoofY - hs; p.VY = 0;
            if (p.GravityDir < 0) { p.OnGround = true; p.RobotJumping = false; }
            else p.OnCeiling = true;
        }
    }

    // ---------------- контакт с объектами ----------------
    private void SpiderTeleport(Player p)
    {
        // Sends the player to the roof when GravityDir is positive and to the ground otherwise,
        // stopping at the nearest solid face in between, then reverses gravity.
        int gd = p.GravityDir;
        double hs = p.Size / 2, oldY = p.Y;
        double target = gd > 0 ? RoofY - hs : GroundY + hs;
        // The probe covers the vertical path, narrowed by 2 on each side and padded by 2 at each
        // end.
        var probe = new RectangleF((float)(p.X - hs + 2), (float)Math.Min(oldY, target) - 2,
                                   (float)(p.Size - 4), (float)Math.Abs(target - oldY) + 4);
        foreach (int i in Candidates(probe))
        {
            var d = ObjectCatalog.Get(Level.Objects[i].TypeId);
            if (!d.Solid) continue;
            var hr = ObjHit(i);
            // Solids that overlap the player's width by 1 unit or less are ignored.
            if (hr.Right <= p.X - hs + 1 || hr.Left >= p.X + hs - 1) continue;
            if (gd > 0)
            {
                // Example: gd 1, oldY 100, size 30 and RoofY 900 give target 885; a block with Top
                // 300 lowers it to 285, and a closer face replaces that in turn. Faces within 1
                // unit of oldY are skipped.
                double face = hr.Top - hs;
                if (face > oldY + 1 && face < target) target = face;
            }
            else
            {
                double face = hr.Bottom + hs;
                if (face < oldY - 1 && face > target) target = face;
            }
        }
        p.Y = target; p.VY = 0; p.GravityDir = -p.GravityDir;
        p.SpiderFlash = 0.18;
        Sfx?.Invoke("orb");
    }

    private void TouchObjects(Player p, PlayerInput inp)
    {
        // Hazards and liquids test against InnerBox, and every other kind tests against the full
        // Box.
        var bb = p.Box; var inner = p.InnerBox;
        // Liquid flags are rebuilt every step, so leaving a pool clears them.
        p.InLiquid = false; p.InLava = false;
        // Iterates over a copy because orbs and pads can call SpiderTeleport, which refills the
        // shared Candidates buffer in the middle of this loop.
        foreach (int i in new List<int>(Candidates(bb)))
        {
            var o = Level.Objects[i]; var s = St[i];
            // A collected object stays inert until Restart clears its flag.
            if (!s.Enabled || s.Collected) continue;
            var d = ObjectCatalog.Get(o.TypeId);
            var hr = ObjHit(i);
            switch (d.Kind)
            {
                case ObjKind.Liquid:
                    if (hr.IntersectsWith(inner))
                    {
                        p.InLiquid = true;
                        if (d.Style == DrawStyle.Lava) p.InLava = true;
                    }
                    break;
                case ObjKind.Hazard:
                    // Returns at once, so no later object acts on a dead player.
                    if (hr.IntersectsWith(inner)) { Die(p); return; }
                    break;
                case ObjKind.Portal:
                    if (hr.IntersectsWith(bb)) ApplyPortal(p, o, i);
                    break;
                case ObjKind.Orb:
                    if (inp.Pressed && hr.IntersectsWith(bb)) ApplyOrb(p, o, i);
                    break;
                case ObjKind.Pad:
                    if (hr.IntersectsWith(bb)) ApplyPad(p, o, i);
                    break;
                case ObjKind.Coin:
                    if (hr.IntersectsWith(bb))
                    {
                        s.Collected = true;
                        // TypeId 80 adds to CoinsGot once per object Id per attempt. Other coin
                        // types add 1 to the item counter named by CoinIndex, where 0 means item
                        // 1.
                        if (o.TypeId == 80) { if (CoinsCollected.Add(o.Id)) CoinsGot++; Sfx?.Invoke("coin"); }
                        else { AddItem(o.CoinIndex == 0 ? 1 : o.CoinIndex, 1); Sfx?.Invoke("coin"); }
                    }
                    break;
                case ObjKind.Finish:
                    if (hr.IntersectsWith(bb)) { Finish(); return; }
                    break;
                case ObjKind.Deco:
                    // Checkpoints are recorded only in practice mode.
                    if (d.Style == DrawStyle.Checkpoint && Practice && hr.IntersectsWith(bb)) AddCheckpoint(p);
                    break;
                case ObjKind.Trigger:
                    // триггер-точка срабатывает при касании (без MultiTrigger — однократно)
                    if (o.Trigger != null && o.Trigger.TouchTriggered && hr.IntersectsWith(bb))
                    {
                        if (!s.Fired || o.Trigger.MultiTrigger)
                        {
                            s.Fired = true;
                            Trig.Fire(o, i);
                        }
                    }
                    break;
            }
        }
    }

    private void ApplyPortal(Player p, LevelObject o, int idx)
    {
        switch (o.Portal)
        {
            case PortalKind.ModeCube: p.Mode = GameMode.Cube; break;
            case PortalKind.ModeShip: p.Mode = GameMode.Ship; break;
            case PortalKind.ModeBall: p.Mode = GameMode.Ball; break;
            case PortalKind.ModeUfo: p.Mode = GameMode.Ufo; break;
            case PortalKind.ModeWave: p.Mode = GameMode.Wave; p.WaveTrail.Clear(); break;
            case PortalKind.ModeRobot: p.Mode = GameMode.Robot; break;
            case PortalKind.ModeSpider: p.Mode = GameMode.Spider; break;
            case PortalKind.ModeWorm: p.Mode = GameMode.Worm; p.WormBurrow = 0; break;
            // Directional gravity portals flip only when the current direction differs, so staying
            // inside one does not toggle back and forth.
            case PortalKind.GravityDown: if (p.GravityDir != 1) p.FlipGravity(); break;
            case PortalKind.GravityUp: if (p.GravityDir != -1) p.FlipGravity(); break;
            case PortalKind.GravityToggle: if (!St[idx].Fired) p.FlipGravity(); break;
            case PortalKind.Mini: p.Mini = true; break;
            case PortalKind.Big: p.Mini = false; break;
            case PortalKind.Mirror: p.Mirror = true; break;
            case PortalKind.Unmirror: p.Mirror = false; break;
            case PortalKind.Dual:
                // Turning dual on spawns P2 150 units above P1, copying P1's mode, speed and size
                // with opposite gravity; if dual is already active, P2 is left as it is.
                if (!DualMode) { DualMode = true; P2.Reset(P1.X, P1.Y + 150, Level.Settings); P2.Mode = P1.Mode; P2.Speed = P1.Speed; P2.Mini = P1.Mini; P2.GravityDir = -P1.GravityDir; P2.PlayerIndex = 1; }
                break;
            case PortalKind.Single: DualMode = false; break;
            case PortalKind.SpeedSlow: p.Speed = SpeedTier.Slow; break;
            case PortalKind.SpeedNormal: p.Speed = SpeedTier.Normal; break;
            case PortalKind.SpeedFast: p.Speed = SpeedTier.Fast; break;
            case PortalKind.SpeedFaster: p.Speed = SpeedTier.Faster; break;
            case PortalKind.SpeedFastest: p.Speed = SpeedTier.Fastest; break;
            case PortalKind.SpeedHyper: p.Speed = SpeedTier.Hyper; break;
            case PortalKind.SpeedUltra: p.Speed = SpeedTier.Ultra; break;
            // A target Y of 0 keeps the current height; in both cases vertical speed is cleared.
            case PortalKind.Teleport: p.Y = o.TeleportTargetY != 0 ? o.TeleportTargetY : p.Y; p.VY = 0; break;
            // Unknown portal kinds return before Fired is set, so they play no sound.
            default: return;
        }
        // Any mode or state portal still applies on every overlapping frame, apart from the gravity
        // toggle, which flips once. The sound plays only on the first contact.
        if (!St[idx].Fired) { St[idx].Fired = true; Sfx?.Invoke("portal"); }
    }

    private void ApplyOrb(Player p, LevelObject o, int idx)
    {
        // No Fired flag or cooldown is checked here; the only gate is inp.Pressed together with
        // the overlap test in TouchObjects.
        switch (o.Orb)
        {
            case OrbKind.Yellow: p.Jump(Phys.OrbYellow); break;
            case OrbKind.Pink: p.Jump(Phys.OrbPink); break;
            case OrbKind.Red: p.Jump(Phys.OrbRed); break;
            case OrbKind.Blue: p.FlipGravity(); p.VY = 0; p.Jump(240); break;
            case OrbKind.Green: p.FlipGravity(); p.Jump(Phys.OrbYellow); break;
            case OrbKind.Black: p.VY = -900 * p.GravityDir; break;
            case OrbKind.Dash: p.VY = 0; p.Jump(0); break;
            case OrbKind.GravityDash: p.FlipGravity(); p.VY = 0; break;
            case OrbKind.Spider: SpiderTeleport(p); break;
            case OrbKind.Toggle: p.FlipGravity(); break;
        }
        Sfx?.Invoke("orb");
        // Starts a 0.25 s pulse at scale 1.3, which Update counts down.
        St[idx].PulseT = 0.25; St[idx].PulseScale = 1.3;
    }

    private void ApplyPad(Player p, LevelObject o, int idx)
    {
        // Cooldown: each hit starts a 0.3 s pulse, so the pad works again only once PulseT has
        // fallen to 0.1 or less, after 0.2 s.
        if (St[idx].PulseT > 0.1) return;
        switch (o.Pad)
        {
            case PadKind.Yellow: p.Jump(Phys.PadYellow); break;
            case PadKind.Pink: p.Jump(Phys.PadPink); break;
            case PadKind.Red: p.Jump(Phys.PadRed); break;
            case PadKind.Blue: p.FlipGravity(); p.Jump(200); break;
            case PadKind.Spider: SpiderTeleport(p); break;
        }
        St[idx].PulseT = 0.3; St[idx].PulseScale = 1.25;
        Sfx?.Invoke("orb");
    }

    private void FireTriggersByX(double x)
    {
        // Fires each trigger whose X is at or left of x. The pointer only moves forward, so each
        // trigger is looked at once per attempt, and touch, spawn and disabled triggers passed
        // here are not revisited.
        while (_trigPtr < _triggerOrder.Count)
        {
            int idx = _triggerOrder[_trigPtr];
            var o = Level.Objects[idx];
            if (o.X > x) break;
            _trigPtr++;
            if (o.Trigger == null || o.Trigger.TouchTriggered || o.Trigger.SpawnTriggered) continue;
            if (!St[idx].Enabled) continue;
            St[idx].Fired = true;
            Trig.Fire(o, idx);
        }
    }

    // ---------------- предметы / чекпоинты ----------------
    public void AddItem(int id, int delta)
    {
        // A missing id counts as 0, so the first AddItem(5, 1) stores 1; triggers are then told
        // the new total.
        Items.TryGetValue(id, out int v);
        Items[id] = v + delta;
        Trig.OnItemChanged(id, Items[id]);
    }
    /// <summary>
    /// Absent ids read as 0.
    /// </summary>
    public int GetItem(int id) { Items.TryGetValue(id, out int v); return v; }

    public void AddCheckpoint(Player p)
    {
        // A checkpoint is skipped if it lies less than 40 units in X from the last one. Example:
        // with the last at X 1000, a player at 1030 adds nothing, while one at 1040 adds an entry.
        if (Checkpoints.Count > 0 && Math.Abs(Checkpoints[^1].X - p.X) < 40) return;
        Checkpoints.Add(new Checkpoint
        {
            X = p.X, Y = p.Y, VY = p.VY, GravityDir = p.GravityDir, Mode = p.Mode, Speed = p.Speed,
            Mini = p.Mini, Mirror = p.Mirror, Dual = DualMode, Time = Time
        });
    }

    public void RemoveCheckpoint()
    {
        // Drops the newest checkpoint and leaves an empty list unchanged.
        if (Checkpoints.Count > 0) Checkpoints.RemoveAt(Checkpoints.Count - 1);
    }
}
