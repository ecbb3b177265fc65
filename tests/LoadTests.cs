/*
 * Checks that the plugin adds exactly two behaviours and owns 18 Harmony patches, counted by its
 * BepInPlugin GUID as owner, and that unloading leaves none.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class LoadTests : HostTest
{
    [Fact]
    public void LoadedPluginPatchesTheGameAndUnloadingTakesThePatchesOff()
    {
        var plugin = Resources.FindObjectsOfTypeAll<BaseUnityPlugin>().Single();
        string id = plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID;
        int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(id));

        Assert.Contains("loaded.", Host.Report());
        Assert.Equal(new[] { "KeyboardOverlay", "StartupFocus" }, plugin.GetComponents<MonoBehaviour>().Select(b => b.GetType().Name).Where(n => n != plugin.GetType().Name));
        Assert.Equal(18, Patched());
        Run("unload");
        Assert.Equal(0, Patched());
    }
}
