using GEO_DASH.Core;

namespace GEO_DASH.Render;

/// <summary>
/// Высота игрового мира всегда 480 единиц.
/// Zoom 1 — обычный масштаб; >1 приближает, &lt;1 — удаляет. Камера центрирована
/// по высоте; ширина видимого мира вычисляется от размера окна.
/// </summary>
public class ViewTransform
{
    public double CamX, CamY, Zoom = 1;
    public Size Client;

    /// <summary>
    /// Pixels per world unit; 480 units fill the client height at zoom 1. With a height of 960 and
    /// zoom 2, the scale is 960 / 240 = 4. Zoom is clamped to at least 0.05.
    /// </summary>
    public float Scale => (float)(Client.Height / (Camera.ViewH / Math.Max(0.05, Zoom)));

    public PointF W2S(double x, double y)
    {
        float s = Scale;
        // Screen Y grows downward while world Y grows upward, hence the subtraction.
        return new PointF((float)((x - CamX) * s + Client.Width / 2.0), (float)(Client.Height / 2.0 - (y - CamY) * s));
    }

    public PointF S2W(float sx, float sy)
    {
        float s = Scale;
        return new PointF(
            (float)((sx - Client.Width / 2.0) / s + CamX),
            (float)((Client.Height / 2.0 - sy) / s + CamY));
    }

    /// <summary>Прямоугольник мира в экранных координатах.</summary>
    public RectangleF WorldRect(double x, double y, double w, double h)
    {
        // The top-left corner on screen is the world point (x, y + h), because the Y axis is
        // flipped.
        var p = W2S(x, y + h);
        float s = Scale;
        return new RectangleF(p.X, p.Y, (float)(w * s), (float)(h * s));
    }

    public RectangleF VisibleWorld()
    {
        // The screen's bottom-left maps to the minimum world corner, so the width and height come
        // out positive.
        var a = S2W(0, Client.Height);
        var b = S2W(Client.Width, 0);
        return new RectangleF(a.X, a.Y, b.X - a.X, b.Y - a.Y);
    }
}
