/*
 * Plays the host's part for the tests. The constructor sends console output into Log, where the
 * stub logger writes, and sets the clock to 1 s. It then runs Plugin.Load to create the behaviour
 * and builds a GameUI root holding a ClearStateContainer and a stock text, then installs the note
 * results. Tests change results with Judge and step frames with Tick. Config, the note player and
 * the scene are all static, so parallel runs are off, and Dispose must destroy what it made and
 * clear LogicalNotePlayer._Qe.
 */
using System;
using System.IO;
using System.Linq;
using ifapp.Game;
using ifapp.Game.Scenes.Game.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PdFlIndicator;
using UnityEngine;
using Text = FastText.FastText;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdFlIndicator.Tests;

/// <summary>The host's part: loads the plug-in, lays out the game's UI and a note player, ticks 0.1 s frames.</summary>
sealed class Game : IDisposable
{
    public readonly PdFlBehaviour Behaviour;
    public GameObject Ui = null!, Container = null!;
    public Il2CppStructArray<_K._cH> Records = null!;
    public readonly StringWriter Log = new();
    private readonly TextWriter _stdout = Console.Out;

    public Game(params byte[] codes)
    {
        Console.SetOut(Log);
        Time.unscaledTime = 1f;
        // The stub's Bind returns a fresh entry from the file or the default each time, so values
        // set by an earlier test do not carry over.
        new Plugin().Load();
        Behaviour = UnityEngine.Object.FindObjectOfType<PdFlBehaviour>()!;
        MakeScene();
        Play(codes);
    }

    public static Text MakeText(string name, Transform? parent)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        var text = go.AddComponent<Text>();
        text.fontFamilyAsset = new UnityEngine.Object();
        return text;
    }

    /// <summary>
    /// Container becomes child 0 of GameUI and ScoreText becomes child 1, and the tests reach the
    /// stock text through GetChild(1).
    /// </summary>
    public void MakeScene()
    {
        Ui = new GameObject("GameUI");
        Container = new GameObject("ClearStateContainer");
        Container.transform.parent = Ui.transform;
        Container.AddComponent<ClearStateContainer>();
        MakeText("ScoreText", Ui.transform);
    }

    /// <summary>
    /// The defaults cover the whole array. The optional arguments let a test make the list's
    /// length, the slice's start or the memory's length disagree with it.
    /// </summary>
    public void Play(byte[] codes, int index = 0, int? length = null, int? memoryLength = null)
    {
        Records = new Il2CppStructArray<_K._cH>((long)codes.Length);
        for (int i = 0; i < codes.Length; i++) Records[i] = new _K._cH { result = codes[i] };
        LogicalNotePlayer._Qe = new LogicalNotePlayer { _ve = new JudgementList { _Dd = length ?? codes.Length,
            _cd = new JudgementMemory { _object = Records, _index = index, _length = memoryLength ?? codes.Length } } };
    }

    public void Judge(int note, byte code) => Records[note] = new _K._cH { result = code };

    public void Tick(int frames = 1)
    {
        // Update runs before the clock moves, so the first Update sees 1.0 s and the n-th sees 1.0
        // + 0.1(n−1) s.
        for (int i = 0; i < frames; i++) { Behaviour.Update(); Time.unscaledTime += 0.1f; }
    }

    public Text? Label => Enumerable.Range(0, Ui.transform.childCount).Select(Ui.transform.GetChild)
        .FirstOrDefault(t => t.name == "pdfl-label")?.gameObject.GetComponent<Text>();

    /// <summary>The label's text, or null while it is hidden.</summary>
    public string? Shown => Label is { } l && l.gameObject.activeSelf ? l.text : null;

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(Behaviour.gameObject);
        UnityEngine.Object.DestroyImmediate(Ui);
        LogicalNotePlayer._Qe = null;
        Console.SetOut(_stdout);
    }
}
