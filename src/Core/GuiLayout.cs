/*
 * Holds the on-screen control layout: each GuiItem places one element with normalized 0..1
 * coordinates and a size, and GuiLayout keeps five such items plus one shared opacity.
 */
namespace GEO_DASH.Core;

// Элемент экранного интерфейса: нормализованные (0..1) координаты и размер.
public class GuiItem
{
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Size used when an item is made with the parameterless constructor.
    /// </summary>
    public double Size { get; set; } = 0.09;
    public bool Visible { get; set; } = true;

    public GuiItem() { }
    public GuiItem(double x, double y, double size) { X = x; Y = y; Size = size; }
}

public class GuiLayout
{
    public GuiItem Menu { get; set; } = new(0.035, 0.065, 0.085);
    public GuiItem Progress { get; set; } = new(0.50, 0.05, 0.46);
    public GuiItem Left { get; set; } = new(0.090, 0.84, 0.15);
    public GuiItem Right { get; set; } = new(0.235, 0.84, 0.15);
    public GuiItem Jump { get; set; } = new(0.900, 0.84, 0.17);
    public double Opacity { get; set; } = 0.85;

    /// <summary>
    /// Rebuilds the items with the same values as the property initializers, so defaults must be
    /// changed in both places.
    /// </summary>
    public void Reset()
    {
        Menu = new(0.035, 0.065, 0.085);
        Progress = new(0.50, 0.05, 0.46);
        Left = new(0.090, 0.84, 0.15);
        Right = new(0.235, 0.84, 0.15);
        Jump = new(0.900, 0.84, 0.17);
        Opacity = 0.85;
    }

    // Все элементы с отображаемыми именами
    public IEnumerable<(string Name, GuiItem Item)> Items()
    {
        // Five entries in fixed order, each paired with its display label.
        yield return ("Кнопка =", Menu);
        yield return ("Полоса прогресса", Progress);
        yield return ("Влево", Left);
        yield return ("Вправо", Right);
        yield return ("Прыжок", Jump);
    }
}
