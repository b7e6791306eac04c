using HarmonyLib;
using TMPro;

namespace REPO_FontChanger
{
    /// <summary>
    /// Harmony patches for TMP_FontAsset and TMP_Text.
    /// </summary>
    public static class TMPTextHarmonyPatch
    {
        /// <summary>
        /// Prefix for <c>TMP_FontAsset.TryAddCharacterInternal(uint, out TMP_Character)</c>.
        ///
        /// When our custom font is asked for a character that is not allowed,
        /// abort the lookup and tell TMP it's missing. TMP then falls through to
        /// its fallback chain.
        /// </summary>
        public static bool TryAddCharacterPrefix(TMP_FontAsset __instance, uint unicode, ref TMP_Character character, ref bool __result)
        {
            // Runs before TMP builds a glyph, so only characters refused here drop through to the
            // fallback fonts; other font assets are left alone.
            Plugin p = Plugin.Instance;
            if (p == null || !p.IsOurFont(__instance)) return true;       // pass through
            if (p.IsCharAllowed(unicode)) return true;                   // pass through
            // The out parameter must be null when the lookup reports failure, since TMP treats the
            // character as missing.
            character = null;                                            // sets out param
            __result = false;                                            // TMP saw "failed"
            // Returning false skips the original method, so the font asset never adds this
            // character.
            return false;                                                // skip original
        }

        /// <summary>
        /// Belt-and-suspenders: when any TMP_Text component enables, force its font
        /// to the injected one (so subsequent lookups go through our patched path).
        /// </summary>
        public static void OnEnablePostfix(TMP_Text __instance)
        {
            // Enabling can happen before the plugin has started, so a missing instance is ignored
            // rather than thrown.
            if (Plugin.Instance == null || __instance == null) return;
            Plugin.Instance.ApplyFontToText(__instance);
        }
    }
}
