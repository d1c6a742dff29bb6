/*
 * Stand-in for the game's resources and services that the plug-in patches or reads: the gear
 * registry with its lookups and icon tables, gear references that load their prefab through
 * Addressables, the effect material, the localization table and lookup, the gear manager and the
 * dark-tech skull machine. Every method that a patch hooks is kept from inlining so Harmony can
 * patch it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters.Gear;
using Characters.Gear.Weapons;
using GameResources;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace GameResources
{
    public class GearReference
    {
        public string name;
        public string guid;
        public string prefabLocation;

        public GearRequest LoadAsync() { return new GearRequest(prefabLocation); }
        public override string ToString() { return name; }
    }

    public sealed class WeaponReference : GearReference
    {
        public new WeaponRequest LoadAsync() { return new WeaponRequest(prefabLocation); }
    }

    public class GearRequest
    {
        private readonly AsyncOperationHandle<GameObject> _handle;

        public GearRequest(string prefabLocation) { _handle = Addressables.LoadAssetAsync<GameObject>(prefabLocation); }
        public void WaitForCompletion() { _handle.WaitForCompletion(); }
        public Gear asset => _handle.Result == null ? null : _handle.Result.GetComponent<Gear>();
    }

    public sealed class WeaponRequest : GearRequest
    {
        public WeaponRequest(string prefabLocation) : base(prefabLocation) { }
        public new Weapon asset => base.asset as Weapon;
    }

    public sealed class GearResource
    {
        public static GearResource instance;

        private WeaponReference[] _weapons;
        private Dictionary<string, WeaponReference> _weaponDictionaryByName;
        private Dictionary<string, WeaponReference> _weaponDictionaryByGuid;
        private Dictionary<string, Sprite> _gearThumbnailDictionary;
        private Dictionary<string, Sprite> _weaponHudMainIconDictionary;
        private Dictionary<string, Sprite> _weaponHudSubIconDictionary;
        private Dictionary<string, Sprite> _skillIconDictionary;

        public GearResource()
        {
            instance = this;
            _weapons = VanillaSkulls.Names.Select(VanillaSkulls.Reference).ToArray();
        }

        public ReadOnlyCollection<WeaponReference> weapons { get; private set; }

        // Builds the lookups from the weapon list. The vanilla icons are art that the stand-in
        // doesn't carry, so their tables start empty.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            weapons = new ReadOnlyCollection<WeaponReference>(_weapons);
            _weaponDictionaryByName = _weapons.ToDictionary(w => w.name);
            _weaponDictionaryByGuid = _weapons.ToDictionary(w => w.guid);
            _gearThumbnailDictionary = new Dictionary<string, Sprite>();
            _weaponHudMainIconDictionary = new Dictionary<string, Sprite>();
            _weaponHudSubIconDictionary = new Dictionary<string, Sprite>();
            _skillIconDictionary = new Dictionary<string, Sprite>();
        }

        public bool TryGetWeaponReferenceByName(string name, out WeaponReference reference) { return _weaponDictionaryByName.TryGetValue(name, out reference); }
        public bool TryGetWeaponReferenceByGuid(string guid, out WeaponReference reference) { return _weaponDictionaryByGuid.TryGetValue(guid, out reference); }
        public Sprite GetGearThumbnail(string name) { return Find(_gearThumbnailDictionary, name); }
        public Sprite GetWeaponHudMainIcon(string name) { return Find(_weaponHudMainIconDictionary, name); }
        public Sprite GetWeaponHudSubIcon(string name) { return Find(_weaponHudSubIconDictionary, name); }
        public Sprite GetSkillIcon(string key) { return Find(_skillIconDictionary, key); }

        private static Sprite Find(Dictionary<string, Sprite> table, string key) { return table.TryGetValue(key, out Sprite s) ? s : null; }
    }

    public static class MaterialResource
    {
        public static Material effect_linearDodge = new Material("effect_linearDodge");
    }

    public static class Localization
    {
        public enum Language { Korean, English, Japanese }

        // Which column of the string table holds each language.
        public static readonly Dictionary<Language, int> languangeNumberToIndex = new Dictionary<Language, int>
        {
            [Language.Korean] = 0, [Language.English] = 1, [Language.Japanese] = 2
        };

        public static Language language = Language.English;

        public static int Hash(string key) { return StringComparer.OrdinalIgnoreCase.GetHashCode(key); }

        // The game's lookup: the key's case-insensitive hash, then the current language's column.
        // A key with no row reads as itself.
        public static string GetLocalizedString(string key)
        {
            LocalizationStringResource table = LocalizationStringResource.instance;
            if (table == null || !table.TryGetStrings(Hash(key), out string[] row)) return key;
            int column = languangeNumberToIndex[language];
            return column < row.Length ? row[column] : row[0];
        }
    }

    public sealed class LocalizationStringResource
    {
        public static LocalizationStringResource instance;
        private readonly Dictionary<int, string[]> _strings = new Dictionary<int, string[]>();

        // A few of the game's own rows, one text per column: Korean, English, Japanese.
        public LocalizationStringResource(int columnCount = 3)
        {
            instance = this;
            this.columnCount = columnCount;
            Add("weapon/Swordsman/name", "검객", "Swordsman", "剣客");
            Add("label/confirm", "확인", "Confirm", "確認");
        }

        public int columnCount { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetStrings(int keyHash, out string[] result) { return _strings.TryGetValue(keyHash, out result); }

        private void Add(string key, params string[] texts) { _strings[Localization.Hash(key)] = texts.Take(columnCount).ToArray(); }
    }
}

namespace Services
{
    public sealed class GearManager
    {
        public List<WeaponReference> weapons { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize() { weapons = GearResource.instance.weapons.ToList(); }
    }
}

namespace Hardmode.Darktech
{
    // The skull machine of the hard mode's castle: it offers the gears of its list.
    public sealed class ManufacturingMachineInteractive : MonoBehaviour
    {
        public enum Type { Skull, Item }

        // Laid out in the scene in the game; public here so the host can place a machine.
        public Type _type;
        public List<GearReference> _gearList = new List<GearReference>();

        public List<Gear> offers { get; private set; } = new List<Gear>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateMachine() { Load(); }

        private void Load()
        {
            offers = new List<Gear>();
            foreach (GearReference gear in _gearList)
            {
                GearRequest request = gear.LoadAsync();
                request.WaitForCompletion();
                if (request.asset != null) offers.Add(request.asset);
            }
        }
    }
}
