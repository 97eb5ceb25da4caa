/*
 * STAND-IN for the platform parts of two Essentials members that plain net10.0 leaves throwing:
 * the file types behind FilePickerFileType.Images (ProfilePage's avatar picker) and
 * FileBase.OpenReadAsync (the picked avatar and TerminalPage's file check). Harmony swaps in empty
 * file type lists (the host's picker takes any file) and a read of the file at its full path.
 */
using HarmonyLib;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace CyberShield.Host;

public static class EssentialsPatches
{
    private static bool _applied;

    public static void Apply()
    {
        if (_applied) return;
        _applied = true;
        var harmony = new Harmony("cybershield.host");
        foreach (var type in new[] { "Image", "Png", "Jpeg", "Video", "Pdf" })
            harmony.Patch(AccessTools.Method(typeof(FilePickerFileType), $"Platform{type}FileType"),
                prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(FileTypes)));
        harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"),
            prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(OpenRead)));
    }

    private static bool FileTypes(ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>());
        return false;
    }

    private static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}
