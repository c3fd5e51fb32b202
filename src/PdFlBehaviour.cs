using System;
using BepInEx.Logging;
using FastText;
using FastText.Data;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ifapp.Game;
using ifapp.Game.Scenes.Game.UI;
using UnityEngine;

namespace PdFlIndicator;

/// <summary>
/// Exact/Near/Break indicator. Label is a FastText clone of a stock text object,
/// placed at the ClearStateContainer. Counts are re-read every tick from the
/// note player's judgement array.
/// </summary>
public sealed class PdFlBehaviour : MonoBehaviour
{
    private const float TickSeconds = 0.1f;

    private static ManualLogSource L => Plugin.Log2;

    private float _nextTick;
    private ClearStateContainer? _csc;
    private FastText.FastText? _tm;
    private string? _shownText;   // last applied label text (null = none)
    private int _exact, _exactBig, _exactSmall, _near, _brk;
    private bool _warned;
    private bool _labelWarned;
    private bool _textWarned;

    // Last logged counts.
    private int _lastExact = -1;
    private int _lastNear = -1;
    private int _lastBrk = -1;

    private float _diagAt = -1f;

    // Template the label was cloned from (kept for diagnostics).
    private FastText.FastText? _tpl;
    private string _strippedNames = "";

    private Color _curColor = new Color(-1f, 0f, 0f);   // unset until first call

    // Resolved colors, cached; cleared with _csc. Defaults = vanilla Fast/Slow.
    private Color _pdColor;
    private Color _flColor;
    private Color _clrColor;
    private bool _colorsResolved;
    private float[]? _nearSince, _brkSince;

    public PdFlBehaviour(IntPtr p) : base(p) { }

    public void Update()
    {
        // Unscaled time keeps ticking through pauses and time-scale changes. The first tick runs
        // at once because _nextTick starts at 0.
        float now = Time.unscaledTime;
        if (now < _nextTick) return;
        _nextTick = now + TickSeconds;

        if (!Plugin.CfgEnabled.Value) { ApplyText(null); return; }
        EnsureAnchor();
        if (_csc == null) { ApplyText(null); return; }

        CountJudgements(now);
        ApplyText(BuildText());
        ApplyColor();

        // The null check covers unassigned fields; Unity's bool operator also catches a destroyed
        // native object.
        if (_tm != null && _tm) FollowAnchor();

        // Runs once, 1.5 s after a label is created, then disarms with -1.
        if (_diagAt > 0 && now >= _diagAt && Plugin.CfgVerbose.Value)
        {
            _diagAt = -1f;
            Diag();
        }

        // The initial -1 values force one log line on the first tick; after that it logs only on
        // change.
        if (Plugin.CfgShowCounts.Value && (_exact != _lastExact || _near != _lastNear || _brk != _lastBrk))
        {
            _lastExact = _exact; _lastNear = _near; _lastBrk = _brk;
            L.LogInfo($"[pdfl] exact={_exact} near={_near} break={_brk}");
        }
    }

    private string? BuildText()
    {
        // Status text follows the worst result: any break wins over near, and near wins over
        // all-exact.
        string status =
            _brk > 0 ? Plugin.CfgClearText.Value :
            _near > 0 ? Plugin.CfgFlText.Value : Plugin.CfgPdText.Value;
        string format = Plugin.CfgFormat.Value ?? "";
        var sb = new System.Text.StringBuilder(format.Length + 16);
        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            // A lone trailing '$' is copied as-is.
            if (c != '$' || i + 1 >= format.Length) { sb.Append(c); continue; }

            // $be / $se: big / small exact counts.
            if (i + 2 < format.Length && format[i + 2] == 'e')
            {
                char k = format[i + 1];
                if (k == 'b') { sb.Append(_exactBig); i += 2; continue; }
                if (k == 's') { sb.Append(_exactSmall); i += 2; continue; }
            }
            switch (format[i + 1])
            {
                case '$': sb.Append('$'); i++; continue;
                case 's': sb.Append(status); i++; continue;
                case 'e': sb.Append(_exact); i++; continue;
                case 'n': sb.Append(_near); i++; continue;
                case 'b': sb.Append(_brk); i++; continue;
                default: sb.Append(c); continue;   // unknown placeholder, keep the '$'
            }
        }
        // Whitespace-only output becomes null, which hides the label.
        string text = sb.ToString().Trim();
        return text.Length == 0 ? null : text;
    }

    // Idempotent: called every tick so the label survives scene/ClearStateContainer
    // re-creation (which destroys _tm even while this behaviour keeps ticking).
    private void ApplyText(string? text)
    {
        // null == null here, so a hidden label is not hidden again every tick.
        if (text == _shownText) return;
        _shownText = text;
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                // Hide instead of draw-empty.
                if (_tm != null && _tm) _tm.gameObject.SetActive(false);
                return;
            }

            EnsureLabel();
            if (_tm == null) { _shownText = null; return; }   // no template yet: retry next tick
            var go = _tm.gameObject;
            if (!go.activeSelf) go.SetActive(true);
            FollowAnchor();          // follow before showing
            _tm.SetTextNonLocalized(text);
            if (Plugin.CfgVerbose.Value)
                L.LogInfo($"[pdfl] text = '{text}' pos={_tm.transform.position}");
        }
        catch (Exception e)
        {
            if (!_textWarned) { _textWarned = true; L.LogError($"[pdfl] settext: {e}"); }
            // Clearing the cache makes the next tick retry the same text.
            _shownText = null;   // retry next tick
        }
    }

    private void EnsureAnchor()
    {
        // A destroyed container compares false, so a scene reload lands here.
        if (_csc != null && _csc) return;
        // Container gone/recreated: old label is orphaned with it. Drop refs; the next
        // ApplyText re-creates the label under the new container.
        _csc = null;
        _tm = null;
        _labelWarned = false;
        _colorsResolved = false;
        // -1 red never equals a resolved color, so the next ApplyColor always writes.
        _curColor = new Color(-1f, 0f, 0f);
        _shownText = null;
        _nearSince = _brkSince = null;          // record-index debounce state belonged to the old container
        try { _csc = UnityEngine.Object.FindObjectOfType<ClearStateContainer>(); }
        catch (Exception e) { L.LogError($"[pdfl] find container: {e.Message}"); return; }
    }

    /// <summary>
    /// Skips shadow copies, objects without a font asset, and inactive text.
    /// </summary>
    private static bool Usable(FastText.FastText f) =>
        f != null && f.fontFamilyAsset != null && f.isActiveAndEnabled
        && f.gameObject.name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) < 0;

    // Template source, nearest-first: FastText under the container's own root,
    // then anything anywhere in the scene.
    private FastText.FastText? FindTemplate()
    {
        try
        {
            var inRoot = _csc!.transform.root.GetComponentsInChildren<FastText.FastText>();
            for (int i = 0; i < inRoot.Length; i++) if (Usable(inRoot[i])) return inRoot[i];
        }
        catch { }
        try
        {
            var all = UnityEngine.Object.FindObjectsOfType<FastText.FastText>();
            for (int i = 0; i < all.Length; i++) if (Usable(all[i])) return all[i];
        }
        catch { }
        return null;
    }

    private static Color ParseColor(string? hex, Color fallback)
    {
        try
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            string h = hex.Trim().TrimStart('#');
            // Accepts RRGGBB or RRGGBBAA. "#FF8000" gives (1, 0.502, 0, 1). Bad hex digits throw
            // and return the fallback.
            float Ch(int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
            if (h.Length != 6 && h.Length != 8) return fallback;
            return new Color(Ch(0), Ch(2), Ch(4), h.Length == 8 ? Ch(6) : 1f);
        }
        catch { return fallback; }
    }

    private void ResolveColors()
    {
        // Resolved once per container; config changes apply only after the container is recreated.
        if (_colorsResolved || _csc == null) return;
        _colorsResolved = true;
        _pdColor = new Color(0.94f, 0.61f, 1.0f);       // vanilla Fast pink
        _flColor = new Color(0.70f, 0.71f, 1.0f);       // vanilla Slow blue
        _clrColor = new Color(0.61f, 0.91f, 0.97f);     // vanilla cyan, used for break
        // Config overrides, if set and parseable.
        _clrColor = ParseColor(Plugin.CfgClearColor.Value, _clrColor);
        _pdColor = ParseColor(Plugin.CfgPdColor.Value, _pdColor);
        _flColor = ParseColor(Plugin.CfgFlColor.Value, _flColor);
        L.LogInfo($"[pdfl] colors pd={_pdColor} fl={_flColor}");
    }

    private void ApplyColor()
    {
        // One color write per state change.
        if (_tm == null || !_tm) return;
        ResolveColors();
        // Same priority as the status text in BuildText.
        Color c = _brk > 0 ? _clrColor : (_near > 0 ? _flColor : _pdColor);
        if (c == _curColor) return;
        _curColor = c;
        try { _tm.SetTextColor(c); }
        catch (Exception e) { L.LogError($"[pdfl] color: {e.Message}"); }
    }

    // Describe a text object's state: transform, renderer, mesh, components, parent.
    private static string DescText(FastText.FastText? f)
    {
        if (f == null || !f) return "null";
        var sb = new System.Text.StringBuilder();
        try
        {
            var go = f.gameObject;
            var t = go.transform;
            sb.Append($"'{go.name}' active={go.activeInHierarchy} layer={go.layer} pos={t.position} lossy={t.lossyScale} size={f.fontSize} text='{f.GetText()}'");
            var mr = f.meshRenderer;
            if (mr != null) sb.Append($" mr.en={mr.enabled} vis={mr.isVisible} bounds={mr.bounds} sortL={mr.sortingLayerID} sortO={mr.sortingOrder} mat='{(mr.sharedMaterial != null ? mr.sharedMaterial.name : "null")}' rq={(mr.sharedMaterial != null ? mr.sharedMaterial.renderQueue : -1)}");
            else sb.Append(" mr=null");
            var mf = f.meshFilter;
            if (mf != null && mf.sharedMesh != null) sb.Append($" verts={mf.sharedMesh.vertexCount}"); else sb.Append(" mesh=null");
            var comps = go.GetComponents<UnityEngine.Component>();
            sb.Append(" comps=");
            for (int i = 0; i < comps.Length; i++) sb.Append(comps[i].GetIl2CppType().Name).Append(',');
            if (t.parent != null) sb.Append($" parent='{t.parent.name}'");
        }
        catch (Exception e) { sb.Append(" ERR ").Append(e.Message); }
        return sb.ToString();
    }

    private void Diag()
    {
        L.LogInfo($"[pdfl][diag] stripped={_strippedNames}");
        L.LogInfo($"[pdfl][diag] tpl  {DescText(_tpl)}");
        L.LogInfo($"[pdfl][diag] mine {DescText(_tm)}");
        try
        {
            L.LogInfo($"[pdfl][diag] csc pos={_csc!.transform.position} lossy={_csc.transform.lossyScale} parent='{_csc.transform.parent?.name}'");
        }
        catch { }
    }

    // Label at the container's transform, raised by the configured Y offset and slightly in front.
    private void FollowAnchor()
    {
        if (_tm == null || _csc == null) return;
        var ap = _csc.transform;
        var lp = _tm.transform;
        // The offset is in the container's local space, so it scales and rotates with the
        // container.
        lp.position = ap.TransformPoint(new Vector3(0f, Plugin.CfgOffsetY.Value, -0.06f));
        lp.rotation = ap.rotation;
    }

    // Clone a stock FastText object to get the app's own renderer setup.
    private void EnsureLabel()
    {
        if (_tm != null && _tm) return;
        _tm = null;                     // our label died with the old container's scene
        if (_csc == null) return;
        try
        {
            var tpl = FindTemplate();
            if (tpl == null)
            {
                if (!_labelWarned) { _labelWarned = true; L.LogWarning("[pdfl] no FastText template yet"); }
                return;
            }

            // Clone the template next to the container, then drop its children.
            _strippedNames = "";
            // worldPositionStays false: the clone takes the template's local transform under the
            // new parent and is then repositioned by FollowAnchor.
            var go = UnityEngine.Object.Instantiate(tpl.gameObject, _csc.transform.parent, false);
            go.name = "pdfl-label";
            go.layer = _csc.gameObject.layer;
            var t = go.transform;
            // Iterates backwards because each destroy shifts later child indices.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            // Strip every component except the transform, the FastText and its mesh filter/renderer.
            var comps = go.GetComponents<UnityEngine.Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                var c = comps[i];
                if (c == null) continue;
                if (c.TryCast<UnityEngine.Transform>() != null) continue;     // must have
                if (c.TryCast<FastText.FastText>() != null) continue;         // must have
                if (c.TryCast<UnityEngine.MeshFilter>() != null) continue;    // must have
                if (c.TryCast<UnityEngine.MeshRenderer>() != null) continue;  // must have
                _strippedNames += c.GetIl2CppType().Name + ",";
                UnityEngine.Object.DestroyImmediate(c);
            }

            // match the template's world size, then scale by the readability factor on top
            var ts = tpl.transform.lossyScale;
            var ps = t.parent != null ? t.parent.lossyScale : Vector3.one;
            // The floor keeps a zero or negative config value from collapsing or flipping the
            // label.
            float readable = Math.Max(0.01f, Plugin.CfgTextScale.Value);
            // Example: template lossy 0.5, parent lossy 2, factor 1.5 gives local 0.375. Z is not
            // multiplied by the factor.
            t.localScale = new Vector3(ts.x / ps.x * readable, ts.y / ps.y * readable, ts.z / ps.z);

            var tm = go.GetComponent<FastText.FastText>();
            tm.SetAlignment(AlignmentOptions.Center);
            tm.SetTextColor(Color.white);    // recolored by ApplyColor
            _tm = tm;
            _tpl = tpl;
            _diagAt = Time.unscaledTime + 1.5f;
            FollowAnchor();
            L.LogInfo($"[pdfl] label created from template '{tpl.gameObject.name}' size={tm.fontSize} pos={t.position} scale={t.lossyScale}");
        }
        catch (Exception e)
        {
            if (!_labelWarned) { _labelWarned = true; L.LogError($"[pdfl] label: {e}"); }
        }
    }

    private void CountJudgements(float now)
    {
        // Reset first so any early return below reports zeros.
        _exact = _exactBig = _exactSmall = _near = _brk = 0;
        try
        {
            var logic = LogicalNotePlayer._Qe;
            if (logic == null) return;
            var list = logic._ve;
            if (list == null) return;
            var mem = list._cd;
            if (mem == null) return;
            var obj = mem._object;
            if (obj == null) return;
            var arr = new Il2CppStructArray<_K._cH>(obj.Pointer);
            int idx = mem._index;
            int len = list._Dd;
            // Bail out unless the slice [idx, idx+len) fits both the masked length and the array.
            // The 120,000 cap also bounds the debounce arrays.
            int total = mem._length & 0x7FFFFFFF;
            if (idx < 0 || len <= 0 || len > 120_000 || len > total) return;
            if (idx + len > arr.Length) return;

            // Per-slot debounce: a Near/Break result only counts once it has held
            // for the configured stable time.
            if (_nearSince == null || _nearSince.Length < len)
            {
                _nearSince = new float[len];
                _brkSince = new float[len];
            }
            float stable = Math.Max(0f, Plugin.CfgStable.Value);
            var span = NativeJudgementArray.View(arr);
            for (int i = 0; i < len; i++)
            {
                var rec = span[idx + i];
                byte s = rec.Result;
                // Result codes: 2 or 3 are near, 1 is break, 4 or 5 are small exact, 6 is big
                // exact. Any other code is counted nowhere.
                bool lateNear = s is 2 or 3;
                bool lateClear = s == 1;

                if (s == 6) _exactBig++;
                else if (s == 4 || s == 5) _exactSmall++;

                if (lateNear)
                {
                    // 0 means "not seen". Example: with stable 0.3, a near first seen at 10.0
                    // counts from the tick at or after 10.3. With stable 0 it counts at once.
                    if (_nearSince![i] <= 0f) _nearSince[i] = now;
                    if (now - _nearSince[i] >= stable) _near++;
                }
                else _nearSince![i] = 0f;

                if (lateClear)
                {
                    if (_brkSince![i] <= 0f) _brkSince[i] = now;
                    if (now - _brkSince[i] >= stable) _brk++;
                }
                else _brkSince![i] = 0f;
            }
            // Exact counts are not debounced.
            _exact = _exactBig + _exactSmall;
        }
        catch (Exception e)
        {
            // Only the first failure is logged, to avoid flooding the log at 10 ticks per second.
            if (!_warned) { _warned = true; L.LogError($"[pdfl] count: {e.Message}"); }
        }
    }
}
