/*
 * Stand-in for the game's own skulls and their prefab assets: their references, and a prefab for
 * each, built in code and served through Addressables under its prefabLocation. The prefab holds
 * every part that the plug-in's PrefabBuilder rewrites: the weapon, four skills (one key with a
 * "_2"), the wound passive, attacks with shared, nested and listed hits, one hit-stop already set,
 * named hitboxes under plain, scaled and mirrored transforms, effect spawners in and out of the
 * Skills branch, the dropped gear and the animated body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Gear;
using Characters.Gear.Weapons;
using Characters.Operations;
using FX;
using Level;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace GameResources
{
    internal static class VanillaSkulls
    {
        public static readonly string[] Names = { "Swordsman", "Archer", "Warlock" };

        // The body's clips: name, length in seconds, looping.
        private static readonly (string Name, float Length, bool Loop)[] Clips =
        {
            ("Idle", 1f, true), ("Walk", 0.8f, true), ("AttackA", 0.4f, false), ("AttackB", 0.45f, false),
            ("AttackC", 0.6f, false), ("JumpAttack", 0.5f, false), ("Dash", 0.3f, false),
            ("TriplePierce", 0.9f, false), ("ThawSlash", 1f, false), ("BackSlash", 0.7f, false)
        };

        private const string ProviderId = "Game.PrefabProvider";
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static GameObject _assets;

        public static WeaponReference Reference(string name)
        {
            if (_assets == null)
            {
                // Assets sit under an inactive holder: they are templates, not live objects.
                _assets = new GameObject("GameAssets");
                _assets.SetActive(false);
                Addressables.ResourceManager.ResourceProviders.Add(new Provider());
                Addressables.AddResourceLocator(new Locator());
            }
            return new WeaponReference { name = name, guid = "vanilla-" + name.ToLowerInvariant(), prefabLocation = "Gear/Weapons/" + name };
        }

        private static GameObject Prefab(string location)
        {
            if (!Prefabs.TryGetValue(location, out GameObject prefab)) Prefabs[location] = prefab = Build(location.Substring(location.LastIndexOf('/') + 1));
            return prefab;
        }

        private static GameObject Build(string name)
        {
            GameObject root = Child(_assets, name);
            Weapon weapon = root.AddComponent<Weapon>();
            weapon._rarity = Rarity.Common;
            weapon._category = Weapon.Category.Power;
            weapon._gearTag = Gear.Tag.Omen;
            weapon._skillSlots = 2;
            weapon._stat = new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, 0.1));
            weapon.needUnlock = true;

            GameObject body = Child(root, "Body");
            body.AddComponent<CharacterAnimation>();
            body.AddComponent<SpriteRenderer>();
            body.AddComponent<Animator>().clips = Clips.Select(c => new AnimationClip { name = c.Name, length = c.Length, isLooping = c.Loop }).ToList();

            weapon.dropped = Child(root, "Dropped").AddComponent<DroppedGear>();
            weapon.dropped.spriteRenderer = weapon.dropped.gameObject.AddComponent<SpriteRenderer>();
            Child(root, "Passive").AddComponent<WoundPassive>()._ability = new WoundAbility { _chance = 5, _chanceWithBonus = 20, _bonusDuration = 2f };

            // The first two basic attacks share one hit; the third already has a hit-stop.
            GameObject attacks = Child(root, "Attacks");
            var combo = new HitInfo(HitInfo.Attribute.Magical, 0.8f);
            Attack<InstantAttack>(attacks, "AtkA", combo, "AtkACollider", 0.6f, 0.9f);
            Attack<InstantAttack>(attacks, "AtkB", combo, null, 0f, 0f);
            Attack<InstantAttack>(attacks, "AtkC", new HitInfo(HitInfo.Attribute.Physical, 1.2f), "AtkCCollider", 0.5f, 1f)
                ._chronoToTarget = new ChronoInfo { _timeScale = 0.1f, _duration = 0.2f };
            Attack<SweepAttack>(attacks, "JumpAttack", new HitInfo(HitInfo.Attribute.Physical, 1f), "JumpAttack_Collider", 0.3f, -0.5f).transform.localScale = new Vector3(-1f, 1f, 1f);
            Attack<InstantAttack>(attacks, "Slash_Front", new HitInfo(HitInfo.Attribute.Physical, 0.9f), "Slash_Front_Collider", 0.8f, 0.8f);
            attacks.AddComponent<SpawnEffect>()._info = new EffectInfo { hue = 10 };

            GameObject skills = Child(root, "Skills");
            Attack<InstantAttack>(Skill(skills, "Dash"), null, new HitInfo(HitInfo.Attribute.Physical, 1.5f), null, 0f, 0f);
            GameObject pierce = Skill(skills, "TriplePierce");
            pierce.transform.localScale = new Vector3(2f, 2f, 1f);
            Box(pierce, "TriplePierce_Collider", 0.4f, 0.5f);
            var listed = new HitInfo(HitInfo.Attribute.Magical, 0.5f);
            ComboAttack triple = pierce.AddComponent<ComboAttack>();
            triple._sequence = new HitSequence { _first = new HitInfo(HitInfo.Attribute.Magical, 0.6f) };
            triple._hits = new List<HitInfo> { listed, listed, new HitInfo(HitInfo.Attribute.Magical, 1.4f) };
            Box(Skill(skills, "ThawSlash_2"), "ThawSlash_Collider", 0.5f, 0.8f);
            Skill(skills, "BackSlash");
            return root;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject Skill(GameObject skills, string key)
        {
            GameObject go = Child(skills, key.Split('_')[0]);
            go.AddComponent<SkillInfo>()._key = key;
            go.AddComponent<SpawnEffect>()._info = new EffectInfo { hue = 0 };
            return go;
        }

        private static void Box(GameObject parent, string name, float x, float y)
        {
            GameObject go = Child(parent, name);
            go.transform.localPosition = new Vector3(x, y, 0f);
            go.AddComponent<BoxCollider2D>();
        }

        private static T Attack<T>(GameObject parent, string name, HitInfo hit, string box, float x, float y) where T : AttackOperation, new()
        {
            GameObject go = name == null ? parent : Child(parent, name);
            T attack = go.AddComponent<T>();
            attack._hitInfo = hit;
            if (box != null) Box(go, box, x, y);
            return attack;
        }

        private sealed class Provider : ResourceProviderBase
        {
            public Provider() { m_ProviderId = VanillaSkulls.ProviderId; }
            public override void Provide(ProvideHandle provideHandle) { provideHandle.Complete(Prefab(provideHandle.Location.InternalId), true, null); }
        }

        private sealed class Locator : IResourceLocator
        {
            private static IEnumerable<string> Locations => Names.Select(n => "Gear/Weapons/" + n);
            public string LocatorId => "Game.Locator";
            public IEnumerable<object> Keys => Locations;

            public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
            {
                locations = key is string s && Locations.Contains(s)
                    ? new List<IResourceLocation> { new ResourceLocationBase(s, s, ProviderId, typeof(GameObject)) }
                    : null;
                return locations != null;
            }
        }
    }
}
