/*
 * Runs once when the loader starts the plug-in. Load copies the logger into a static field and
 * binds each setting into a static ConfigEntry, which PdFlBehaviour and the tests read or set
 * through Value. It then registers PdFlBehaviour with IL2CPP and attaches it. The registration
 * must come before AddComponent, because IL2CPP does not know a managed type until it is
 * registered, and the stub throws on an unregistered type.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;

namespace PdFlIndicator;

/// <summary>
/// Plug-in entry: binds the config and starts <see cref="PdFlBehaviour"/>, whose Update then runs every frame.
/// </summary>
[BepInPlugin(Guid, "PdFlIndicator", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// The GUID also names the config file, BepInEx/config/PdFlIndicator.cfg, which the tests write
    /// before they start a Game.
    /// </summary>
    public const string Guid = "PdFlIndicator";

    // BasePlugin.Log is per instance; the behaviour logs through this static copy.
    public static ManualLogSource Log2 = null!;

    /// <summary>
    /// These are static so one instance serves everything. The tests set Value between ticks and
    /// the next Update uses the new value, so a changed setting takes effect without a reload.
    /// </summary>
    public static ConfigEntry<bool> CfgEnabled = null!;
    public static ConfigEntry<string> CfgFormat = null!;
    public static ConfigEntry<string> CfgPdText = null!;
    public static ConfigEntry<string> CfgFlText = null!;
    public static ConfigEntry<string> CfgClearText = null!;
    public static ConfigEntry<string> CfgPdColor = null!;
    public static ConfigEntry<string> CfgFlColor = null!;
    public static ConfigEntry<string> CfgClearColor = null!;
    public static ConfigEntry<float> CfgOffsetY = null!;
    public static ConfigEntry<float> CfgTextScale = null!;
    public static ConfigEntry<float> CfgStable = null!;
    public static ConfigEntry<bool> CfgShowCounts = null!;
    public static ConfigEntry<bool> CfgVerbose = null!;

    public override void Load()
    {
        Log2 = Log;
        CfgEnabled = Config.Bind("General", "Enabled", true, "Show the label.");
        // As the tests show, an unknown placeholder such as $x and a lone trailing '$' are left as
        // written.
        CfgFormat = Config.Bind("Text", "Format", "$s",
            "Label text. $e exact, $be big exact, $se small exact, $n near, $b break, $s status text, $$ a '$'.");
        CfgPdText = Config.Bind("Text", "PdText", "PD", "Status text while every judgement is exact.");
        CfgFlText = Config.Bind("Text", "FlText", "FL", "Status text once there is a near and no break.");
        CfgClearText = Config.Bind("Text", "ClearText", "CLEAR", "Status text once there is a break.");
        CfgPdColor = Config.Bind("Colors", "PdColor", "", "RRGGBB or RRGGBBAA; empty keeps the vanilla pink.");
        CfgFlColor = Config.Bind("Colors", "FlColor", "", "RRGGBB or RRGGBBAA; empty keeps the vanilla blue.");
        CfgClearColor = Config.Bind("Colors", "ClearColor", "", "RRGGBB or RRGGBBAA; empty keeps the vanilla cyan.");
        CfgOffsetY = Config.Bind("Placement", "OffsetY", 0f, "Height above the clear state, in its local space.");
        CfgTextScale = Config.Bind("Placement", "TextScale", 1f, "Size relative to the cloned text (at least 0.01).");
        // Measured in Time.unscaledTime seconds. A value of 0 makes a near or break count on the
        // first Update that sees it.
        CfgStable = Config.Bind("General", "StableSeconds", 0.3f, "How long a near or break must hold before it counts.");
        CfgShowCounts = Config.Bind("Debug", "ShowCounts", false, "Log the counts when they change.");
        CfgVerbose = Config.Bind("Debug", "Verbose", false, "Log each new text and a diagnostic dump.");

        ClassInjector.RegisterTypeInIl2Cpp<PdFlBehaviour>();
        AddComponent<PdFlBehaviour>();
    }
}
