using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace FreyjasFeeder;

/// <summary>
/// The BepInEx entry point. Awake binds the settings, applies the patches in this assembly and
/// hooks prefab registration; Update drives FeederPiece every frame; OnDestroy undoes both.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class FreyjasFeederPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "elvotia.freyjasfeeder";
    public const string PluginName = "Freyja's Feeder";
    public const string PluginVersion = "1.0.0";

    internal static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// The folder of the plugin's dll, where FeederModel looks first for the model and icon.
    /// </summary>
    internal static string PluginDirectory { get; private set; } = null!;

    private Harmony m_harmony = null!;

    private void Awake()
    {
        Log = Logger;
        PluginDirectory = Path.GetDirectoryName(Info.Location);
        FeederSettings.Bind(Config);

        m_harmony = new Harmony(PluginGuid);
        m_harmony.PatchAll(typeof(FreyjasFeederPlugin).Assembly);
        FeederPiece.Initialize();
        Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }

    private void Update()
    {
        FeederPiece.Update();
    }

    private void OnDestroy()
    {
        FeederPiece.Shutdown();
        m_harmony?.UnpatchAll(m_harmony.Id);
    }
}
