/*
 * Binds the settings, loads the embedded assets and then applies every Harmony patch in the
 * assembly, logging the animation count on success. If asset loading throws, patching is skipped
 * and the error is only logged, so the skull is never added. The settings are static so other
 * classes read their current values when they build the skull.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RareKnightBELBENOR
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.rareknight.galravo";
        public const string Name = "RareKnightGalraVo";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<int> SkillSlots;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<bool> ShowInMachine;
        internal static ConfigEntry<bool> ScreenShake;
        internal static ConfigEntry<bool> HitStop;
        internal static ConfigEntry<bool> RecolorSkillEffects;
        internal static ConfigEntry<bool> ExtraEffects;

        private void Awake()
        {
            // Assigned first so that asset loading and the patches can log through it.
            Log = Logger;
            // The range limits the value accepted from the config file. Template building still
            // clamps it to 1-2 and applies it only to the first stage.
            SkillSlots = Config.Bind("Balance", "SkillSlots", 2,
                new ConfigDescription("Number of skills the skull rolls (1-2). 스킬 개수.", new AcceptableValueRange<int>(1, 2)));
            DamageMultiplier = Config.Bind("Balance", "DamageMultiplier", 1f,
                new ConfigDescription("Multiplies the damage of every attack of this skull. 데미지 배율.", new AcceptableValueRange<float>(0.1f, 5f)));
            ShowInMachine = Config.Bind("General", "ShowInDarkMirrorMachine", true,
                "Always offer this skull in the hard-mode castle skull machine. 거울세계 마왕성 스컬 기계에 표시.");
            ScreenShake = Config.Bind("Effects", "ScreenShake", true,
                "Camera shake when heavy attacks hit. 강공격 적중 시 화면 흔들림.");
            HitStop = Config.Bind("Effects", "HitStop", true,
                "Short hit-stop on hits for impact. 타격 시 역경직.");
            RecolorSkillEffects = Config.Bind("Effects", "RecolorSkillEffects", true,
                "Tint the inherited skill effects to each stage's sword-light colour (blue / sky blue / gold). 스킬 이펙트를 단계별 검기 색으로 변경.");
            // Hitboxes are shaped once, when each stage's template is built and cached, which is
            // why the reach part needs a restart.
            ExtraEffects = Config.Bind("Effects", "ExtraEffects", true,
                "Glowing slash trails, hit sparks, the Legendary aura and the flying sword waves (검기) of the Unique/Legendary stages. Turning it off also turns off the longer sword-wave reach (the reach part applies after restarting the game). 빛나는 베기 궤적·타격 이펙트·전설 오라·유니크/전설 검기. 끄면 검기 사거리 확장도 꺼집니다(사거리는 게임 재시작 후 적용).");

            try
            {
                ModAssets.Load();
                // Patching happens only after loading has succeeded, so patched code can rely on
                // the assets being present.
                new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo(Name + " " + Version + " loaded (" + ModAssets.AnimCount + " animations).");
            }
            catch (System.Exception e)
            {
                Log.LogError("Failed to initialise " + Name + ": " + e);
            }
        }
    }
}
