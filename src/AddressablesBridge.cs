/*
 * Makes the game's own Addressables loading resolve this mod's asset keys. EnsureRegistered adds
 * one Provider and one Locator for the session. The Locator maps each stage's AssetKey to a single
 * location tagged with ProviderId. Addressables then sends loads of that location to the Provider,
 * which answers with the template prefab that PrefabBuilder builds for the matching stage.
 * Registration has to happen before the first load of one of these keys, or no locator knows them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace RareKnightBELBENOR;

// The game fetches every weapon's prefab through Addressables, keyed by the joined
// string `prefabLocation`. Addressables has no provider for "BELBENOR:" keys, so the
// weapon would never finish loading.
//
// Instead of shipping an AssetBundle, we register our own bundle-free ResourceProvider
// + IResourceLocator that hand out a prefab built in code, so the game's normal loading
// path works unchanged.
internal static class AddressablesBridge
{
    /// <summary>
    /// Addressables picks the provider whose id equals the location's provider id, so this constant
    /// and m_ProviderId must stay identical.
    /// </summary>
    public const string ProviderId = "RareKnightBELBENOR.Provider";

    /// <summary>
    /// Stops repeated calls from adding a second provider and locator; GearResourcePatch.Inject
    /// calls EnsureRegistered every time it runs.
    /// </summary>
    private static bool _registered;

    public static void EnsureRegistered()
    {
        if (_registered) return;
        Addressables.ResourceManager.ResourceProviders.Add(new Provider());
        Addressables.AddResourceLocator(new Locator(), null, null);
        _registered = true;
        Plugin.Log.LogInfo("Addressables provider registered for " + SkullDef.Stages.Length + " stages.");
    }

    private sealed class Provider : ResourceProviderBase
    {
        public Provider() => m_ProviderId = AddressablesBridge.ProviderId;

        public override void Provide(ProvideHandle provideHandle)
        {
            // InternalId is the stage's AssetKey as set in Locator; an unknown key throws below
            // and becomes a failed load.
            var def = SkullDef.ByKey(provideHandle.Location.InternalId);
            try
            {
                if (def == null) throw new KeyNotFoundException(provideHandle.Location.InternalId);
                provideHandle.Complete(PrefabBuilder.GetTemplate(def), true, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Building the skull prefab failed: " + e);
                // Completing with success false hands the exception to the waiting load operation,
                // so it ends in failure instead of never finishing.
                provideHandle.Complete<GameObject>(null, false, e);
            }
        }

        public override void Release(IResourceLocation location, object obj)
        {
            // Do not Destroy(obj): the game's AssetReference caches this same object and
            // would afterwards be pointed at destroyed native memory. The tiny template
            // prefab only serves as a template, so it simply lives for the whole session.
        }
    }

    private sealed class Locator : IResourceLocator
    {
        /// <summary>
        /// Built once per Locator with one location list per stage; ToDictionary throws if two
        /// stages share an AssetKey.
        /// </summary>
        private readonly Dictionary<string, IList<IResourceLocation>> _locations =
            SkullDef.Stages.ToDictionary(
                s => s.AssetKey,
                s => (IList<IResourceLocation>)new List<IResourceLocation>
                {
                    new ResourceLocationBase(s.AssetKey, s.AssetKey, ProviderId, typeof(GameObject))
                });

        public string LocatorId => "RareKnightBELBENOR.Locator";
        public IEnumerable<object> Keys => _locations.Keys.Cast<object>();

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            // Only string keys resolve, and only when the request is for GameObject, object or no
            // type; anything else returns false so other locators can answer.
            if (key is string s && (type == null || type == typeof(GameObject) || type == typeof(object))
                && _locations.TryGetValue(s, out locations))
            {
                return true;
            }

            locations = null;
            return false;
        }
    }
}
