/*
 * Drives the level editor and its dialogs through their non-public members by reflection, checking
 * edits, undo and redo, hit testing, mirrored drawing and what the dialogs save. Each test builds
 * a fresh EditorForm or dialog from a TestEnv level. It then acts through private methods or
 * simulated key presses. Finally it reads private fields, mostly the editor's level, to check the
 * outcome.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GEO_DASH.Core;
using GEO_DASH.Render;
using GEO_DASH.UI;
using Xunit;

namespace GEO_DASH.Tests;

public class EditorTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so TestEnv.Init runs before every test.
    /// </summary>
    public EditorTests() => TestEnv.Init();

    /// <summary>
    /// Looks up a non-public instance method by name and invokes it. The result comes back boxed,
    /// or as null for a void method.
    /// </summary>
    static object? Call(EditorForm f, string method, params object[] args) =>
        typeof(EditorForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(f, args);

    static LevelData Level(EditorForm f) => TestEnv.Field<LevelData>(f, "_lv");

    /// <summary>
    /// Passes the form itself as the sender, as a real key press would reach the handler.
    /// </summary>
    static void Key(EditorForm f, Keys k) => Call(f, "EditorKeyDown", f, new KeyEventArgs(k));

    [Fact]
    public void EachUndoTakesBackOneEditAndRedoBringsThemBack()
    {
        using var f = new EditorForm(TestEnv.Level());
        foreach (var x in new[] { 60f, 90f, 120f }) Call(f, "PlaceObject", new PointF(x, 0));
        Assert.Equal(3, Level(f).Objects.Count);

        Key(f, Keys.Control | Keys.Z);
        Assert.Equal(new[] { 60.0, 90.0 }, Level(f).Objects.Select(o => o.X));
        Key(f, Keys.Control | Keys.Z);
        Assert.Single(Level(f).Objects);
        Key(f, Keys.Control | Keys.Z);
        // This fourth undo runs with no edits left, and the level must stay empty.
        Key(f, Keys.Control | Keys.Z);
        Assert.Empty(Level(f).Objects);

        // Redo replays edits in their original order: after everything is undone, two redos bring
        // back the objects at 60 and 90, but not the one at 120.
        Key(f, Keys.Control | Keys.Y);
        Key(f, Keys.Control | Keys.Y);
        Assert.Equal(new[] { 60.0, 90.0 }, Level(f).Objects.Select(o => o.X));
    }

    [Fact]
    public void FlippedObjectIsHitByAClick()
    {
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 1, X = 300, ScaleX = -1 });
        lv.Add(new LevelObject { TypeId = 1, X = 600, ScaleY = -1 });
        using var f = new EditorForm(lv);
        // HitTest returns the object's index, or -1. The test expects a block at X 300 flipped
        // horizontally to cover X 285 but not X 315. A block at 600 flipped vertically must cover
        // Y -15.
        Assert.Equal(0, Call(f, "HitTest", new PointF(285, 15)));
        Assert.Equal(1, Call(f, "HitTest", new PointF(615, -15)));
        Assert.Equal(-1, Call(f, "HitTest", new PointF(315, 15)));
    }

    [Fact]
    public void FlippedBlockIsDrawnMirrored()
    {
        var lv = TestEnv.Level();
        lv.Add(new LevelObject { TypeId = 1, X = 60, ScaleX = -1 });
        var w = new GameWorld();
        w.Init(lv);
        using var bmp = new Bitmap(400, 300);
        using (var g = Graphics.FromImage(bmp))
            Renderer.Draw(g, w, new ViewTransform { Client = bmp.Size, CamX = 0, CamY = 0 }, true);
        // Uses the same camera as the draw call, so world point 45,15, left of the flipped block's
        // anchor, maps to the pixel drawn there. A dark pixel means the block was drawn mirrored.
        var inside = new ViewTransform { Client = bmp.Size }.W2S(45, 15);
        var c = bmp.GetPixel((int)inside.X, (int)inside.Y);
        Assert.True(c.R + c.G + c.B < 60, c.ToString());
    }

    [Fact]
    public void ObjectAndTriggerDialogsKeepWhatIsEntered()
    {
        // The object dialog puts each pair of fields on one row.
        using (var o = new ObjectEditForm(new LevelObject { TypeId = 1 }))
        {
            Assert.Equal(TestEnv.Field<NumericUpDown>(o, "_sx").Top, TestEnv.Field<NumericUpDown>(o, "_sy").Top);
            Assert.Equal(TestEnv.Field<NumericUpDown>(o, "_colorChannel").Top, TestEnv.Field<NumericUpDown>(o, "_detailChannel").Top);
        }
        // The Spawn section's multi-trigger box is the one that is saved.
        using var t = new TriggerEditForm(new TriggerData { Type = TriggerType.Spawn });
        TestEnv.Field<Panel>(t, "_p").Controls.OfType<CheckBox>().First(c => c.Text.StartsWith("мульти")).Checked = true;
        // Collect copies the controls' values into Data, which is what gets saved.
        typeof(TriggerEditForm).GetMethod("Collect", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t, null);
        Assert.True(t.Data.MultiTrigger);
    }

    [Fact]
    public void SettingsChangeIsItsOwnUndoStep()
    {
        using var f = new EditorForm(TestEnv.Level());
        Call(f, "PlaceObject", new PointF(60, 0));
        // The settings dialog is answered as its СОХРАНИТЬ button does.
        using var answer = new System.Windows.Forms.Timer { Interval = 50 };
        // OpenSettings shows a modal dialog and blocks. This timer ticks on the same UI thread
        // inside the dialog's message loop. It retries every 50 ms until the dialog is open, then
        // stops so it answers only once. Setting DialogResult closes the dialog, which lets
        // OpenSettings return.
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<LevelSettingsForm>().FirstOrDefault() is not { } d) return;
            answer.Stop();
            TestEnv.Field<TextBox>(d, "_name").Text = "Ship Test";
            TestEnv.Field<ComboBox>(d, "_mode").SelectedIndex = (int)GameMode.Ship;
            typeof(LevelSettingsForm).GetMethod("Apply", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(d, null);
            d.DialogResult = DialogResult.OK;
        };
        answer.Start();
        Call(f, "OpenSettings");
        // The window title is expected to follow the new level name.
        Assert.Equal((GameMode.Ship, "GEO DASH — Редактор — Ship Test"), (Level(f).Settings.StartMode, f.Text));

        // The first undo reverts only the settings and keeps the placed object. The second undo
        // then removes the object, so the settings change counts as its own undo step.
        Key(f, Keys.Control | Keys.Z);
        Assert.NotEqual("Ship Test", Level(f).Settings.Name);
        Assert.Equal(GameMode.Cube, Level(f).Settings.StartMode);
        Assert.Single(Level(f).Objects);
        Assert.Equal("GEO DASH — Редактор — " + Level(f).Settings.Name, f.Text);
        Key(f, Keys.Control | Keys.Z);
        Assert.Empty(Level(f).Objects);
    }
}
