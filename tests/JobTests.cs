/*
 * xUnit tests that drive the plug-in through Game. Each test builds a scene from result codes,
 * sets static config values, ticks frames and checks the label's text, colour, placement or log
 * output.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PdFlIndicator.Tests;

public class JobTests
{
    [Fact]
    public void Start_BindsConfigFromFileAndDefaults_AndTicksTheBehaviour()
    {
        // The field is cleared first, so the assertion proves that Load set it again.
        Plugin.Log2 = null!;
        Directory.CreateDirectory("BepInEx/config");
        // The '#' line is skipped as a comment, so PdText ends as ALL. TextScale is parsed with
        // the invariant culture.
        File.WriteAllText("BepInEx/config/PdFlIndicator.cfg", "[Text]\n# PdText = no\nPdText = ALL\n[Placement]\nTextScale = 2.5\n");
        try
        {
            using var game = new Game(6);
            Assert.NotNull(Plugin.Log2);
            Assert.Equal(("ALL", 2.5f, "FL", 0.3f, true), (Plugin.CfgPdText.Value, Plugin.CfgTextScale.Value,
                Plugin.CfgFlText.Value, Plugin.CfgStable.Value, Plugin.CfgEnabled.Value));
            game.Tick();
            Assert.Equal("ALL", game.Shown);
        }
        finally { File.Delete("BepInEx/config/PdFlIndicator.cfg"); }
    }

    [Fact]
    public void Counting_SortsCodes_AndDebouncesNearAndBreak()
    {
        using var game = new Game(6, 5, 4, 3, 2, 1, 0, 7);
        Plugin.CfgFormat.Value = "$e $be $se $n $b";
        game.Tick();
        // Exact is 3 (6, 5 and 4), of which one is big (6) and two are small (5 and 4). The nears,
        // 3 and 2, and the break, 1, are still held back, and the codes 0 and 7 go into no count.
        Assert.Equal("3 1 2 0 0", game.Shown);
        game.Tick(2);                   // 0.2 s: not held for StableSeconds yet
        Assert.Equal("3 1 2 0 0", game.Shown);
        game.Tick(2);
        // The near and break first seen at 1.0 s appear by the update at 1.4 s, once they have
        // held for the 0.3 s StableSeconds.
        Assert.Equal("3 1 2 2 1", game.Shown);

        game.Judge(3, 6);               // a near that turns exact is forgotten ...
        game.Tick();
        game.Judge(3, 2);               // ... so when it turns near again it waits anew
        game.Tick();
        // Note 3's new near first appears at 1.6 s, so only the near on note 4 counts. The updates
        // up to 2.0 s let note 3's near hold past 0.3 s.
        Assert.Equal("3 1 2 1 1", game.Shown);
        game.Tick(4);
        Assert.Equal("3 1 2 2 1", game.Shown);
    }

    [Fact]
    public void Counting_GivesZeros_WhenTheSliceDoesNotFit_OrNoNotePlayer()
    {
        using var game = new Game();
        Plugin.CfgFormat.Value = "$be";
        // Every record is big exact, so each result equals the number of records the slice reads.
        // Index 1 with length 2 reads the last two records.
        byte[] codes = { 6, 6, 6 };
        game.Play(codes, index: 1, length: 2, memoryLength: 2 | int.MinValue);  // the top bit is a flag
        game.Tick();
        Assert.Equal("2", game.Shown);
        game.Play(codes, index: 2, length: 2, memoryLength: 2);                  // past the array
        game.Tick();
        Assert.Equal("0", game.Shown);
        game.Play(codes, index: 0, length: 3, memoryLength: 2);                  // past the memory's length
        game.Tick();
        Assert.Equal("0", game.Shown);
        game.Play(codes);
        ifapp.Game.LogicalNotePlayer._Qe = null;
        game.Tick();
        Assert.Equal("0", game.Shown);
    }

    [Fact]
    public void LabelText_FillsPlaceholders_StatusByWorstResult_BlankHides()
    {
        using var game = new Game(6, 4, 2);
        // Setting this to 0 lets nears and breaks count on the first Update, so no extra ticks are
        // needed.
        Plugin.CfgStable.Value = 0f;
        // $$ gives a '$' followed by a plain e, while $x and the trailing $ are kept as written.
        Plugin.CfgFormat.Value = "$s:$be/$se/$b $$e $x $";
        game.Tick();
        Assert.Equal("FL:1/1/0 $e $x $", game.Shown);
        game.Judge(0, 1);
        game.Tick();
        // A break on note 0 turns the status to CLEAR and takes that note out of the big exact
        // count.
        Assert.Equal("CLEAR:0/1/1 $e $x $", game.Shown);
        game.Play(new byte[] { 6 });
        game.Tick();
        Assert.Equal("PD:1/0/0 $e $x $", game.Shown);
        // Whitespace alone counts as blank and hides the label.
        Plugin.CfgFormat.Value = " ";
        game.Tick();
        Assert.Null(game.Shown);
    }

    [Fact]
    public void Label_ClonesTheFirstUsableTextUnderTheContainersRoot_Stripped()
    {
        using var game = new Game(6);
        var elsewhere = Game.MakeText("Elsewhere", null);
        var root = game.Ui.transform;
        Object.DestroyImmediate(root.GetChild(1).gameObject);          // the example's stock text
        Game.MakeText("ScoreShadow", root);
        Game.MakeText("NoFont", root).fontFamilyAsset = null;
        Game.MakeText("Hidden", root).gameObject.SetActive(false);
        Game.MakeText("Off", root).enabled = false;
        var stock = Game.MakeText("Combo", root);
        stock.fontSize = 7f;
        stock.gameObject.AddComponent<MonoBehaviour>();
        Game.MakeText("Child", stock.transform);
        try
        {
            // ScoreShadow, NoFont, Hidden and Off all come before Combo, yet the fontSize of 7
            // below shows that Combo is the one cloned.
            game.Tick();
            var label = game.Label!;
            Assert.Equal((7f, 0, FastText.Data.AlignmentOptions.Center), (label.fontSize, label.transform.childCount, label.alignment));
            // The clone keeps only these components. Combo's extra MonoBehaviour and its Child are
            // not copied.
            Assert.Equal(new[] { "Transform", "MeshFilter", "MeshRenderer", "FastText" },
                label.gameObject.GetComponents<Component>().Select(c => c.GetIl2CppType().Name));

            Object.DestroyImmediate(game.Ui);                               // a scene reload
            game.MakeScene();
            Object.DestroyImmediate(game.Ui.transform.GetChild(1).gameObject);
            elsewhere.gameObject.SetActive(false);
            game.Tick();
            // The new root holds no text and the text outside it is inactive, so no label is made.
            Assert.Null(game.Label);                                        // no template yet ...
            elsewhere.gameObject.SetActive(true);
            game.Tick();
            Assert.Equal("PD", game.Shown);                                 // ... then the text outside the root
        }
        finally { Object.DestroyImmediate(elsewhere.gameObject); }
    }

    [Fact]
    public void Colour_FollowsTheState_ConfigHexOverridesOrKeepsTheDefault()
    {
        using var game = new Game(6);
        Plugin.CfgStable.Value = 0f;
        // Seven hex digits match neither form, so PD keeps its default pink. The FlColor value
        // shows that a leading '#' is accepted.
        Plugin.CfgPdColor.Value = "#FF80001";
        Plugin.CfgFlColor.Value = "#FF8000";
        Plugin.CfgClearColor.Value = "33669980";
        game.Tick();
        Assert.Equal(new Color(0.94f, 0.61f, 1.0f), game.Label!.color);
        game.Judge(0, 3);
        game.Tick();
        Assert.Equal(new Color(1f, 128 / 255f, 0f), game.Label.color);
        game.Judge(0, 1);
        game.Tick();
        // 33669980 is RRGGBBAA: 0x33, 0x66 and 0x99 over 255 give 0.2, 0.4 and 0.6, and 0x80 gives
        // an alpha of 128/255.
        Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 128 / 255f), game.Label.color);
    }

    [Fact]
    public void Placement_FollowsTheContainer_SizedFromTheTemplate()
    {
        using var game = new Game(6);
        Plugin.CfgOffsetY.Value = 0.5f;
        Plugin.CfgTextScale.Value = 1.5f;
        game.Ui.transform.localScale = new Vector3(2f, 2f, 2f);
        // The template's world scale is 2 × 0.25 = 0.5, so a TextScale of 1.5 gives 0.75 on x and
        // y, while z stays 0.5.
        game.Ui.transform.GetChild(1).localScale = new Vector3(0.25f, 0.25f, 0.25f);
        var anchor = game.Container.transform;
        anchor.rotation = new Quaternion(0f, 0f, MathF.Sqrt(0.5f), MathF.Sqrt(0.5f));    // 90 degrees about z
        game.Tick();
        anchor.position = new Vector3(1f, 2f, 3f);
        game.Tick();
        var label = game.Label!.transform;
        Assert.Equal((new Vector3(0.75f, 0.75f, 0.5f), anchor.rotation), (label.lossyScale, label.rotation));
        var p = label.position;
        // x matches OffsetY 0.5 at the anchor's world scale of 2, which is one unit up, turned by
        // the 90° rotation onto −x, so the anchor's x of 1 becomes 0. y stays at 2.
        Assert.Equal(new[] { 0f, 2f, 2.88f }, new[] { p.x, p.y, p.z }.Select(v => MathF.Round(v, 4)));
    }

    [Fact]
    public void Switch_HidesAndShowsTheLabel()
    {
        using var game = new Game(6);
        game.Tick();
        Plugin.CfgEnabled.Value = false;
        game.Tick();
        Assert.Null(game.Shown);
        Plugin.CfgEnabled.Value = true;
        game.Tick();
        Assert.Equal("PD", game.Shown);
    }

    [Fact]
    public void Logs_CountsOnChange_TextsAndOneDiagnosticDump()
    {
        using var game = new Game(6, 0);
        Plugin.CfgShowCounts.Value = true;
        Plugin.CfgVerbose.Value = true;
        Plugin.CfgFormat.Value = "$e";
        game.Tick(3);
        game.Judge(1, 6);
        // Judging note 1 as exact changes the count once. Across the 23 updates, the counts are
        // logged twice and the $e text changes twice, while the diagnostic dump appears once.
        game.Tick(20);
        string log = game.Log.ToString();
        Assert.Equal(new[] { "exact=1 near=0 break=0", "exact=2 near=0 break=0" },
            log.Split('\n').Where(l => l.Contains("exact=")).Select(l => l[(l.IndexOf("exact="))..].Trim()));
        Assert.Equal(2, log.Split("[pdfl] text = ").Length - 1);
        Assert.Equal(1, log.Split("[pdfl][diag] tpl").Length - 1);
    }
}
