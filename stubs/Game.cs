// Stand-in for the game's own types that the plug-in reads, spelt as the game's obfuscated build spells them.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace ifapp.Game
{
    /// <summary>The note player of the chart being played.</summary>
    public class LogicalNotePlayer
    {
        public static LogicalNotePlayer? _Qe;
        public JudgementList? _ve;
    }

    public class JudgementList
    {
        public JudgementMemory? _cd;
        public int _Dd;             // records in use
    }

    /// <summary>A memory slice over the native record array; the top bit of _length is a flag.</summary>
    public class JudgementMemory
    {
        public Il2CppObjectBase? _object;
        public int _index;
        public int _length;
    }
}

namespace ifapp.Game.Scenes.Game.UI
{
    public class ClearStateContainer : MonoBehaviour { }
}

namespace _K
{
    /// <summary>One note's judgement, 40 bytes; the result code is the byte at offset 24.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct _cH
    {
        [FieldOffset(24)] public byte result;
    }
}
