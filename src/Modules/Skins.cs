/*
 * Builds skin definitions and a generated icon for them. CreateSkinDef creates the SkinDef with
 * its Awake suppressed by a temporary hook. It keeps only renderer infos that sit under the skin's
 * root and leaves every replacement and activation array empty. CreatePaletteIcon paints a 256×256
 * texture split into four triangles that meet at the centre.
 */
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorriZo.Modules {
    internal static class Skins {
        internal static SkinDef CreateSkinDef(string skinName, Sprite skinIcon, CharacterModel.RendererInfo[] defaultRendererInfos, GameObject root, UnlockableDef unlockableDef = null) {

            // Awake runs inside CreateInstance, so the no-op hook must be in place first. It is
            // removed once all fields are set.
            On.RoR2.SkinDef.Awake += DoNothing;
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();

            skinDef.baseSkins = Array.Empty<SkinDef>();
            skinDef.icon = skinIcon;
            skinDef.unlockableDef = unlockableDef;
            skinDef.rootObject = root;
            skinDef.nameToken = skinName;

            skinDef.name = skinName;
            SkinDefParams skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            // Renderers outside root are dropped with a warning rather than kept in the skin.
            skinDefParams.rendererInfos = FilterRendererInfos(defaultRendererInfos, root);
            skinDefParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
            skinDefParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            skinDefParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skinDefParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            skinDef.skinDefParams = skinDefParams;
            On.RoR2.SkinDef.Awake -= DoNothing;
            return skinDef;
        }

        internal static Sprite CreatePaletteIcon(Color primary, Color secondary, Color tertiary, Color accent) {
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) {
                name = "ObrenoSkinPalette"
            };

            // Unity texture rows count up from the bottom: top triangle primary, bottom tertiary,
            // left secondary, and the right triangle accent. For example, pixel (10, 128) has
            // vy≈0.502 and vx≈0.041, which fails the first two tests and lands in secondary.
            // Pixels on a diagonal go to the earlier branch.
            for (int y = 0; y < 256; y++) {
                float vy = (y + 0.5f) / 256f;
                for (int x = 0; x < 256; x++) {
                    float vx = (x + 0.5f) / 256f;
                    float absHorizontal = Mathf.Abs(vx - 0.5f);
                    float absVertical = Mathf.Abs(vy - 0.5f);

                    Color color;
                    if (vy >= 0.5f && absHorizontal <= (vy - 0.5f)) {
                        color = primary;
                    }
                    else if (vy <= 0.5f && absHorizontal <= (0.5f - vy)) {
                        color = tertiary;
                    }
                    else if (vx <= 0.5f && absVertical <= (0.5f - vx)) {
                        color = secondary;
                    }
                    else {
                        color = accent;
                    }

                    tex.SetPixel(x, y, color);
                }
            }

            // Apply uploads the SetPixel changes to the GPU; without it the sprite would not show
            // the painted colours.
            tex.Apply();
            // Pivot at the centre, 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
        }

        private static CharacterModel.RendererInfo[] FilterRendererInfos(
            CharacterModel.RendererInfo[] rendererInfos,
            GameObject root) {
            // A null or empty array, or a missing root, gives an empty array rather than null.
            if (rendererInfos == null || rendererInfos.Length == 0 || !root) {
                return Array.Empty<CharacterModel.RendererInfo>();
            }

            Transform rootTransform = root.transform;
            List<CharacterModel.RendererInfo> filtered = new List<CharacterModel.RendererInfo>(rendererInfos.Length);
            for (int i = 0; i < rendererInfos.Length; i++) {
                Renderer renderer = rendererInfos[i].renderer;
                if (!renderer) {
                    continue;
                }

                if (renderer.transform.IsChildOf(rootTransform)) {
                    filtered.Add(rendererInfos[i]);
                }
                else {
                    Log.Warning("Obreno skin: filtered renderer '" + renderer.name + "' not under '" + root.name + "'.");
                }
            }

            return filtered.ToArray();
        }

        /// <summary>
        /// Never calls orig, so SkinDef's own Awake body is skipped while the hook is attached.
        /// </summary>
        private static void DoNothing(On.RoR2.SkinDef.orig_Awake orig, SkinDef self) {
            // do nothing
        }
    }
}
