using System.Runtime.InteropServices;

namespace PdFlIndicator;

/// <summary>The fields of the game's judgement record that are read, at their native offsets.</summary>
[StructLayout(LayoutKind.Explicit, Size = NativeJudgementArray.Stride)]
public struct JudgementRecord
{
    /// <summary>1 break, 2-3 near, 4-5 small exact, 6 big exact.</summary>
    [FieldOffset(24)] public byte Result;
}
