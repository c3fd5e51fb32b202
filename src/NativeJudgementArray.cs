/*
 * Reinterprets an IL2CPP array of _K._cH structs as JudgementRecord entries, reading the native
 * memory in place without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PdFlIndicator;

/// <summary>Views the IL2CPP judgement struct array as <see cref="JudgementRecord"/> entries.</summary>
public static class NativeJudgementArray
{
    public const int Stride = 40;

    public static Span<JudgementRecord> View(Il2CppStructArray<_K._cH> root)
    {
        Span<_K._cH> raw = root;
        // An empty array returns an empty span rather than reinterpreting the reference to its
        // first element.
        if (raw.IsEmpty)
        {
            return Span<JudgementRecord>.Empty;
        }

        // The length is counted in source elements, so this only lines up if both struct types
        // have the same size.
        return MemoryMarshal.CreateSpan(
            ref Unsafe.As<_K._cH, JudgementRecord>(ref MemoryMarshal.GetReference(raw)),
            raw.Length);
    }
}
