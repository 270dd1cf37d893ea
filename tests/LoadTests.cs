/*
 * Starts a game through the test host and checks that the mod loaded: the registration log line, a
 * WudaoMod handle, and for every type with a HarmonyPatch attribute a patched target owned by
 * Wudao.Harmony, with no logged errors. The second test requires each technique name to be
 * unlocked by some realm and the realm orders to be exactly 1 through 6.
 */
using System.Linq;
using HarmonyLib;
using Verse;
using Wudao;
using Xunit;

public class LoadTests
{
    [Fact]
    public void ModLoadAppliesEveryPatchClassWithoutErrors()
    {
        TestHost.NewGame();
        Assert.Contains("[Wudao] All Harmony patches registered.", Log.Lines);
        Assert.Contains(LoadedModManager.ModHandles, m => m is WudaoMod);
        var patchClasses = typeof(WudaoMod).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
        var patched = Harmony.GetAllPatchedMethods().ToList();
        foreach (var type in patchClasses)
        {
            var attr = (HarmonyPatch)type.GetCustomAttributes(typeof(HarmonyPatch), false).First();
            // Getter patches name a property, so the target is that property's getter. Other
            // attributes resolve as a declared method by name and argument types, which must match
            // the patched overload for Contains to succeed.
            var target = attr.info.methodType == MethodType.Getter
                ? AccessTools.DeclaredPropertyGetter(attr.info.declaringType, attr.info.methodName)
                : AccessTools.DeclaredMethod(attr.info.declaringType, attr.info.methodName, attr.info.argumentTypes);
            Assert.Contains(target, patched);
            Assert.Contains("Wudao.Harmony", Harmony.GetPatchInfo(target).Owners);
        }
        Assert.Empty(Log.Errors);
    }

    [Fact]
    public void EveryTechniqueIsUnlockedBySomeRealm()
    {
        TestHost.NewGame();
        var unlocked = DefDatabase<WudaoRealmDef>.AllDefs.SelectMany(r => r.unlockedTechniques).ToHashSet();
        Assert.All(WudaoMod.TechniqueNames.Keys, name => Assert.Contains(name, unlocked));
        Assert.Equal(Enumerable.Range(1, 6), DefDatabase<WudaoRealmDef>.AllDefs.Select(r => r.order).OrderBy(o => o));
    }
}
