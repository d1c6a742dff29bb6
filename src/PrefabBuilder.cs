/*
 * Builds one template object per stage by cloning a base skull prefab from the game's gear
 * resources and rewriting it. The rewrite covers rarity, slots, stats, skill keys, passive
 * chances, hitbox shapes, damage, hit-stop and effect hue, and ends by attaching a SkullAnimator.
 * Templates sit under one inactive, persistent holder and are cached by stage number, so each is
 * built once and the settings are read only at that moment. Most changes write private fields
 * through reflection, and ReflectionCache throws when a named field is missing. The order inside
 * Customize matters: ExtendReach overwrites the finisher box set by ReshapeFinisher for stages 2
 * and up, and hit-stop strength is judged from damage that has already been scaled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Gear;
using Characters.Gear.Weapons;
using GameResources;
using Level;
using HarmonyLib;
using UnityEngine;

namespace RareKnightBELBENOR
{
    internal static class PrefabBuilder
    {
        /// <summary>
        /// Holds one template per stage number; an entry is reused until the Unity object behind it
        /// has been destroyed.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Templates = new Dictionary<int, GameObject>();
        /// <summary>
        /// Keeps each completed load request referenced for the life of the process.
        /// </summary>
        private static readonly List<object> BaseRequests = new List<object>();
        private static GameObject _holder;
        private static Type _hitInfoType, _chronoType;

        public static GameObject GetTemplate(StageDef stage)
        {
            GameObject cached;
            // A destroyed Unity object compares equal to null, so such an entry is rebuilt instead
            // of returned.
            if (Templates.TryGetValue(stage.Stage, out cached) && cached != null) return cached;

            WeaponReference reference;
            if (GearResource.instance == null || !GearResource.instance.TryGetWeaponReferenceByName(stage.BaseWeapon, out reference))
                throw new InvalidOperationException("Base skull '" + stage.BaseWeapon + "' is not available.");

            WeaponRequest request = reference.LoadAsync();
            // Blocks until the base prefab has loaded, which makes the whole build synchronous.
            request.WaitForCompletion();
            Weapon baseWeapon = request.asset;
            if (baseWeapon == null) throw new InvalidOperationException("Base skull prefab failed to load: " + stage.BaseWeapon);
            BaseRequests.Add(request);

            if (_holder == null)
            {
                _holder = new GameObject("RareKnightBELBENOR_Templates");
                // Instantiating under an inactive parent stops the clones' components from waking
                // up as live objects, and DontDestroyOnLoad keeps them across scene loads.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            GameObject go = UnityEngine.Object.Instantiate(baseWeapon.gameObject, _holder.transform);
            go.name = stage.Name;
            Customize(go, stage);
            Templates[stage.Stage] = go;

            Plugin.Log.LogInfo("Built '" + go.name + "' (" + stage.Rarity + ") from " + stage.BaseWeapon + ".");
            return go;
        }

        private static void Customize(GameObject go, StageDef stage)
        {
            Weapon weapon = go.GetComponent<Weapon>();
            ReflectionCache.Set(weapon, "_rarity", stage.Rarity);
            ReflectionCache.Set(weapon, "_category", Weapon.Category.Balance);
            ReflectionCache.Set(weapon, "_gearTag", Gear.Tag.None);
            // Only the first stage takes the configured slot count; later stages always get two.
            ReflectionCache.Set(weapon, "_skillSlots", stage.Stage == 1 ? Mathf.Clamp(Plugin.SkillSlots.Value, 1, 2) : 2);
            weapon.obtainable = stage.Obtainable;
            weapon.needUnlock = false;

            // The last stage gets an empty reference, so it has no next stage to grow into.
            weapon.nextLevelReference = stage.Next != null ? stage.Next.Reference : new WeaponReference();

            ReflectionCache.Set(weapon, "_stat", new Stat.Values(BuildStats(stage)));

            DroppedGear dropped = weapon.dropped;
            if (dropped != null && dropped.spriteRenderer != null)
                dropped.spriteRenderer.sprite = ModAssets.Icon("s" + stage.Stage + "_dropped");

            foreach (SkillInfo skill in go.GetComponentsInChildren<SkillInfo>(true))
            {
                // Keys are split at the first underscore and only the part before it is remapped.
                // With a mapping Foo to Bar, "Foo_2" becomes "Bar_2", while "Foo" becomes "Bar"
                // plus the stage's SkillSuffix. Unmapped keys are left as they are.
                string key = skill.key ?? "";
                int cut = key.IndexOf('_');
                string baseName = cut >= 0 ? key.Substring(0, cut) : key;
                string newBase;
                if (SkullDef.SkillBase.TryGetValue(baseName, out newBase))
                    ReflectionCache.Set(skill, "_key", newBase + (cut >= 0 ? key.Substring(cut) : stage.SkillSuffix));
            }

            TunePassive(go, stage);
            ReshapeFinisher(go);
            if (Plugin.ExtraEffects.Value) ExtendReach(go, stage.Stage);

            TuneAttacks(go);

            if (Plugin.RecolorSkillEffects.Value) RecolorEffects(go, stage.EffectHue);

            CharacterAnimation anim = go.GetComponentInChildren<CharacterAnimation>(true);
            if (anim == null) throw new InvalidOperationException("Base skull has no CharacterAnimation.");
            // The stage number is attached to the animation object so each clone knows which atlas
            // it draws from.
            anim.gameObject.AddComponent<SkullAnimator>().stage = stage.Stage;
        }

        private static Stat.Value[] BuildStats(StageDef s)
        {
            // Attack speed feeds both basic and skill attack speed. Movement speed is added only
            // when positive, so a zero adds no stat entry at all.
            List<Stat.Value> values = new List<Stat.Value>
            {
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, s.PhysicalDamage),
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.BasicAttackSpeed, s.AttackSpeed),
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.SkillAttackSpeed, s.AttackSpeed),
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, s.CriticalChance)
            };
            if (s.MovementSpeed > 0) values.Add(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MovementSpeed, s.MovementSpeed));
            return values.ToArray();
        }

        private static void TunePassive(GameObject go, StageDef stage)
        {
            // Any component whose _ability object has a _chanceWithBonus field is treated as the
            // passive. Every such component gets the stage's chances and bonus duration, and all
            // others are skipped.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                FieldInfo abilityField = AccessTools.Field(mb.GetType(), "_ability");
                object ability = abilityField == null ? null : abilityField.GetValue(mb);
                if (ability == null || AccessTools.Field(ability.GetType(), "_chanceWithBonus") == null) continue;
                ReflectionCache.Set(ability, "_chance", stage.WoundChance);
                ReflectionCache.Set(ability, "_chanceWithBonus", stage.WoundChanceBonus);
                ReflectionCache.Set(ability, "_bonusDuration", stage.BonusDuration);
            }
        }

        private static void ReshapeFinisher(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                // Each box with this name gets a fixed offset and size in its own local units; for
                // stages 2 and up, ExtendReach replaces this shape.
                if (t.name != "AtkCCollider") continue;
                BoxCollider2D box = t.GetComponent<BoxCollider2D>();
                if (box == null) continue;
                box.offset = new Vector2(0.7f, 1.0f);
                box.size = new Vector2(2.3f, 2.1f);
            }
        }

        private static void ExtendReach(GameObject go, int stage)
        {
            // Stage 1 keeps its base reach. Stage 2 widens three skill boxes, and stage 3 and
            // above use larger values and also widen the basic, front and jump attacks.
            if (stage < 2) return;
            bool legendary = stage >= 3;
            Transform root = go.transform;
            int extendedBoxes = 0;

            foreach (BoxCollider2D box in go.GetComponentsInChildren<BoxCollider2D>(true))
            {
                switch (box.name)
                {
                    case "AtkCCollider":
                        // The arguments are the target rectangle x0, x1, y0, y1 in the skull
                        // root's local space.
                        extendedBoxes += Span(box, root, 0.2f, legendary ? 7.8f : 5.8f, legendary ? -0.5f : -0.4f, legendary ? 2.8f : 2.3f);
                        break;
                    case "TriplePierce_Collider":
                        extendedBoxes += Span(box, root, 0.2f, legendary ? 7f : 5.9f, -0.4f, legendary ? 2.6f : 2.2f);
                        break;
                    case "ThawSlash_Collider":
                        extendedBoxes += Span(box, root, 0f, legendary ? 6.6f : 5.4f, -0.4f, legendary ? 2.6f : 2.2f);
                        break;
                    case "AtkACollider":
                        if (legendary) extendedBoxes += Span(box, root, 0.2f, 4.8f, -0.2f, 1.8f);
                        break;
                    case "Slash_Front_Collider":
                        if (legendary) extendedBoxes += Span(box, root, 0.1f, 5.4f, -0.2f, 1.8f);
                        break;
                    case "JumpAttack_Collider":
                        if (legendary) extendedBoxes += Span(box, root, -0.4f, 3.6f, -1.9f, 1.4f);
                        break;
                }
            }
            Plugin.Log.LogDebug("Sword-wave reach: " + extendedBoxes + " hitboxes extended for stage " + stage + ".");
        }

        /// <summary>
        /// Resizes a box to cover the rectangle x0..x1 by y0..y1 in root space, whatever its own
        /// transform's scale. Returns 1 when the box was changed and 0 when it was skipped.
        /// </summary>
        private static int Span(BoxCollider2D box, Transform root, float x0, float x1, float y0, float y1)
        {
            Transform t = box.transform;
            Vector3 center = root.InverseTransformPoint(t.position);
            Vector3 s = t.lossyScale, rs = root.lossyScale;
            // This is the ratio of the box's world scale to the root's, with a near-zero root
            // scale treated as 1. Dividing by it converts root-space lengths into the box's local
            // units.
            float rx = s.x / (Mathf.Abs(rs.x) < 0.0001f ? 1f : rs.x);
            float ry = s.y / (Mathf.Abs(rs.y) < 0.0001f ? 1f : rs.y);
            // A box flattened to zero scale cannot be sized in local units, so it is left
            // unchanged and not counted.
            if (Mathf.Abs(rx) < 0.0001f || Mathf.Abs(ry) < 0.0001f) return 0;
            box.size = new Vector2((x1 - x0) / Mathf.Abs(rx), (y1 - y0) / Mathf.Abs(ry));
            // The offset is the wanted centre minus the box transform's own position, divided by
            // the signed ratio so that a flipped transform still lands on the correct side.
            // Example with ratios of 1, the box at (0.5, 1) and a rectangle of 0.2..5.8 by
            // -0.4..2.3: size (5.6, 2.7) and offset (2.5, -0.05).
            box.offset = new Vector2(((x0 + x1) * 0.5f - center.x) / rx, ((y0 + y1) * 0.5f - center.y) / ry);
            return 1;
        }

        private static void TuneAttacks(GameObject go)
        {
            // If a type is not found, no field type can match it and nothing is tuned.
            _hitInfoType = AccessTools.TypeByName("Characters.Operations.HitInfo");
            _chronoType = AccessTools.TypeByName("Characters.Operations.ChronoInfo");
            float scale = Plugin.DamageMultiplier.Value;
            // Shared by the direct pass and the deep walk so a hit object reachable from several
            // places is scaled only once. Without it, a 1.5 setting could compound to 2.25.
            HashSet<object> tuned = new HashSet<object>();

            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                Type t = mb.GetType();

                FieldInfo f = AccessTools.Field(t, "_hitInfo");
                if (f != null && f.FieldType == _hitInfoType)
                {
                    object hit = f.GetValue(mb);
                    if (hit != null && tuned.Add(hit)) TuneHit(hit, scale);
                    // Hit-stop is added only for components with a direct _hitInfo field, after
                    // scaling, and even when that field is null.
                    if (Plugin.HitStop.Value) AddHitStop(mb, hit);
                }

                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (field.Name == "_hitInfo" || typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) continue;
                    // The remaining fields are searched for nested hit objects. Unity object
                    // references are skipped so the walk stays inside this component's own data.
                    WalkForHitInfos(field.GetValue(mb), scale, tuned, 0);
                }
            }
        }

        private static void WalkForHitInfos(object v, float scale, HashSet<object> visited, int depth)
        {
            // Depth is capped at four levels below a component field to bound the search.
            if (v == null || depth > 4) return;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is UnityEngine.Object) return;

            if (t == _hitInfoType)
            {
                if (visited.Add(v)) TuneHit(v, scale);
                return;
            }

            // Reference objects are visited once, which also breaks cycles. Value types are not
            // tracked because each boxed copy is a new object.
            if (!t.IsValueType && !visited.Add(v)) return;

            IList list = v as IList;
            if (list != null)
            {
                foreach (object item in list) WalkForHitInfos(item, scale, visited, depth + 1);
                return;
            }

            // Only serializable types from namespaces starting with "Characters" are opened up,
            // which keeps the walk out of engine and library objects.
            if (!t.IsSerializable) return;
            if (t.Namespace == null || !t.Namespace.StartsWith("Characters")) return;
            foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) continue;
                WalkForHitInfos(field.GetValue(v), scale, visited, depth + 1);
            }
        }

        private static void TuneHit(object hit, float scale)
        {
            FieldInfo attribute = ReflectionCache.Field(_hitInfoType, "_attribute");
            // The attribute field is set to its enum's zero value.
            attribute.SetValue(hit, Enum.ToObject(attribute.FieldType, 0));
            FieldInfo multiplier = ReflectionCache.Field(_hitInfoType, "_damageMultiplier");
            // For example, a base multiplier of 1.2 with the setting at 1.5 becomes 1.8.
            multiplier.SetValue(hit, (float)multiplier.GetValue(hit) * scale);
        }

        private static void AddHitStop(MonoBehaviour attack, object hit)
        {
            float multiplier = hit == null ? 0f : (float)ReflectionCache.Field(_hitInfoType, "_damageMultiplier").GetValue(hit);
            // The multiplier read here is already scaled, so comparing it with the setting
            // (floored at 0.1) tests whether the base multiplier was at least 1. With the setting
            // at 2, a base of 1.2 reads 2.4 and counts as heavy, while a base of 0.8 reads 1.6 and
            // does not.
            bool heavy = multiplier >= 1f * Mathf.Max(0.1f, Plugin.DamageMultiplier.Value);
            bool instant = attack.GetType().Name == "InstantAttack";
            // Targets are slowed to a 0.05 time scale, for longer on heavy hits. The attacker is
            // also slowed, but only on heavy hits from InstantAttack components.
            SetChrono(attack, "_chronoToTarget", 0.05f, heavy ? 0.07f : 0.04f);
            if (heavy && instant) SetChrono(attack, "_chronoToOwner", 0.15f, 0.05f);
        }

        private static void SetChrono(object attack, string field, float timeScale, float duration)
        {
            FieldInfo f = AccessTools.Field(attack.GetType(), field);
            // Components without a chrono field of the expected type get nothing.
            if (f == null || f.FieldType != _chronoType) return;
            object chrono = f.GetValue(attack);
            if (chrono == null) { chrono = Activator.CreateInstance(_chronoType); f.SetValue(attack, chrono); }
            // An existing hit-stop with a positive duration is kept as it is, so only attacks
            // without one receive these values.
            if ((float)ReflectionCache.Field(_chronoType, "_duration").GetValue(chrono) > 0f) return;
            ReflectionCache.Field(_chronoType, "_timeScale").SetValue(chrono, timeScale);
            ReflectionCache.Field(_chronoType, "_duration").SetValue(chrono, duration);
        }

        private static void RecolorEffects(GameObject go, int hue)
        {
            Type infoType = AccessTools.TypeByName("FX.EffectInfo");
            if (infoType == null) return;

            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || mb.GetType().Name != "SpawnEffect") continue;
                string path = PathOf(mb.transform, go.transform);
                // Only spawn-effect components under a Skills or Swap branch of the clone are
                // tinted; effects elsewhere keep their hue.
                if (!path.Contains("/Skills/") && !path.Contains("/Swap")) continue;

                FieldInfo field = AccessTools.Field(mb.GetType(), "_info");
                object info = field == null ? null : field.GetValue(mb);
                if (info == null || info.GetType() != infoType) continue;
                ReflectionCache.Set(info, "hue", hue);
            }
        }

        internal static string PathOf(Transform t, Transform root)
        {
            string name = t.name;
            // Climbs to the root or the top of the hierarchy, giving for example
            // "/Root/Skills/Slash/Effect" with the root's own name included.
            while (t.parent != null && t != root) { t = t.parent; name = t.name + "/" + name; }
            return "/" + name;
        }
    }
}
