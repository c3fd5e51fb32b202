// The host's part, as BepInEx and the game would do it: loads the plug-in, lays out the game's UI and a note player
// whose notes are judged with the codes given (1 break, 2-3 near, 4-5 small exact, 6 big exact), one per 0.1 s
// frame, then runs one more second and prints the label as the screen would show it.
using System;
using System.Linq;
using ifapp.Game;
using ifapp.Game.Scenes.Game.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PdFlIndicator;
using UnityEngine;

Time.unscaledTime = 0f;
new Plugin().Load();

var ui = new GameObject("GameUI");
var container = new GameObject("ClearStateContainer");
container.transform.parent = ui.transform;
container.transform.position = new Vector3(0f, 3f, 0f);
container.AddComponent<ClearStateContainer>();
var score = new GameObject("ScoreText");
score.transform.parent = ui.transform;
score.AddComponent<MeshFilter>();
score.AddComponent<MeshRenderer>();
score.AddComponent<FastText.FastText>().fontFamilyAsset = new UnityEngine.Object { name = "GameFont" };

var codes = args.Select(byte.Parse).ToArray();
var records = new Il2CppStructArray<_K._cH>((long)codes.Length);
LogicalNotePlayer._Qe = new LogicalNotePlayer
{
    _ve = new JudgementList { _Dd = codes.Length, _cd = new JudgementMemory { _object = records, _length = codes.Length } },
};

var behaviour = UnityEngine.Object.FindObjectOfType<PdFlBehaviour>()!;
for (int frame = 0; frame < codes.Length + 10; frame++)
{
    if (frame < codes.Length) records[frame] = new _K._cH { result = codes[frame] };
    behaviour.Update();
    Time.unscaledTime += 0.1f;
}

var label = Enumerable.Range(0, ui.transform.childCount).Select(ui.transform.GetChild)
    .FirstOrDefault(t => t.name == "pdfl-label")?.gameObject.GetComponent<FastText.FastText>();
Console.WriteLine(label == null || !label.gameObject.activeInHierarchy
    ? "label: hidden"
    : $"label: shown '{label.text}' colour {label.color} at {label.transform.position}");
