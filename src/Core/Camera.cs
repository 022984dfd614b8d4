/*
 * Moves a view after a player each frame: X eases toward a point 180 units ahead of the player,
 * and Y moves only when the player leaves a band around the centre. Zoom, offset and shake sit on
 * top, and CamX and CamY add them to the base position. The setters only store targets and speeds;
 * Follow applies them, and in Static mode it advances only the shake.
 */
namespace GEO_DASH.Core;

public class Camera
{
    public const double ViewH = 480d;

    public double X, Y;
    public double OffsetX, OffsetY;
    public double Zoom = 1d;
    public bool Static;
    public double ShakeStrength, ShakeInterval, ShakeTimer, ShakeT, ShakeOffX, ShakeOffY;

    double _targetZoom = 1d, _zoomSpeed;
    double _targetOffX, _targetOffY, _offSpeed;
    readonly Random _rnd = new();

    public double CamX => X + OffsetX + ShakeOffX;
    public double CamY => Y + OffsetY + ShakeOffY;

    public void Follow(Player p, double dt, double groundY, double ceilY)
    {
        if (Static)
        {
            ApplyShake(dt);
            return;
        }
        double targetX = p.X + 180d;
        X += (targetX - X) * Math.Min(1d, dt * 12d);

        // Half the view height in world units shrinks as zoom grows; at zoom 1 it is 240, so the
        // player may drift 108 units either side of Y before the camera follows.
        double half = ViewH / 2 / Zoom;
        double targetY = Y;
        if (p.Y > Y + half * 0.45) targetY = p.Y - half * 0.45;
        else if (p.Y < Y - half * 0.45) targetY = p.Y + half * 0.45;

        bool flying = p.Mode is GameMode.Ship or GameMode.Ufo or GameMode.Wave;
        double k = flying ? dt * 7d : dt * 4.5;
        Y += (targetY - Y) * Math.Min(1d, k);

        // Example: groundY 0 at zoom 1 gives a floor of 0 + 240 - 30 = 210 for Y.
        double minY = groundY + half - 30d;
        if (Y < minY) Y = minY;

        ApplyShake(dt);
        UpdateSmooth(dt);
    }

    void UpdateSmooth(double dt)
    {
        if (_zoomSpeed > 0d) Zoom += (_targetZoom - Zoom) * Math.Min(1d, dt * _zoomSpeed);
        else Zoom = _targetZoom;

        if (_offSpeed > 0d)
        {
            OffsetX += (_targetOffX - OffsetX) * Math.Min(1d, dt * _offSpeed);
            OffsetY += (_targetOffY - OffsetY) * Math.Min(1d, dt * _offSpeed);
            return;
        }
        OffsetX = _targetOffX;
        OffsetY = _targetOffY;
    }

    public void SetZoom(double z, double dur)
    {
        _targetZoom = Math.Clamp(z, 0.3, 3d);
        // Speed is 2.5 divided by duration, so dur 0.5 closes min(1, dt*5) of the remaining gap
        // each frame; a dur of zero or less snaps on the next non-static Follow.
        _zoomSpeed = dur > 0d ? 1d / dur * 2.5 : 0d;
    }

    public void SetOffset(double x, double y, double dur)
    {
        _targetOffX = x;
        _targetOffY = y;
        _offSpeed = dur > 0d ? 1d / dur * 2.5 : 0d;
    }

    public void Shake(double strength, double interval, double dur)
    {
        ShakeStrength = strength;
        ShakeInterval = Math.Max(0.01, interval);
        ShakeTimer = dur;
        ShakeT = 0d;
    }

    void ApplyShake(double dt)
    {
        if (ShakeTimer <= 0d)
        {
            ShakeOffX = ShakeOffY = 0d;
            return;
        }
        ShakeTimer -= dt;
        ShakeT -= dt;
        if (ShakeT <= 0d)
        {
            ShakeT = ShakeInterval;
            ShakeOffX = (_rnd.NextDouble() * 2d - 1d) * ShakeStrength;
            ShakeOffY = (_rnd.NextDouble() * 2d - 1d) * ShakeStrength;
        }
    }

    public void Reset(double x, double y)
    {
        X = x + 180d;
        Y = y;
        Zoom = 1d;
        OffsetX = OffsetY = 0d;
        _targetZoom = 1d;
        _targetOffX = _targetOffY = 0d;
        ShakeTimer = 0d;
        ShakeOffX = ShakeOffY = 0d;
        Static = false;
    }
}
