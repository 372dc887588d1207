using System;
using System.IO;
using UnityEngine;

namespace FreyjasFeeder
{
    /// <summary>
    /// Owns the OBJ-model visual for the custom feeder chest.
    ///
    /// At prefab-build time the OBJ is loaded and placed under a "FeederModel" child of the
    /// prefab root. The original chest meshes, renderers and colliders are detached or
    /// disabled, and the WearNTear and Container visual GameObjects are nulled out.
    /// Live instances that lack the "FeederModel" child get their own copy of the template
    /// through EnsureVisuals.
    /// </summary>
    internal static class FeederModel
    {
        /// <summary>
        /// Template for the OBJ model root, built once at prefab-registration time.
        /// FeederController instances instantiate their own copy from this template.
        /// </summary>
        internal static GameObject ModelRootTemplate;

        /// <summary>True once we have confirmed a Creature/Custom shader was applied.</summary>
        private static bool s_shaderRefreshed;

        // -----------------------------------------------------------------
        //  Model file resolution
        // -----------------------------------------------------------------

        /// <summary>
        /// Returns the full path to the model OBJ file, or null if not found.
        /// Checks (in order):
        ///   1. FreyjasFeederPlugin.PluginDirectory (same folder as the .dll)
        ///   2. PluginDirectory/models/
        ///   3. BepInEx/plugins/FreyjasFeeder/
        ///   4. BepInEx/plugins/FreyjasFeeder/models/
        ///   5. Dev-machine fallback so local builds still work without file copying.
        /// </summary>
        internal static string FindModelPath()
        {
            // If the user explicitly disabled the OBJ, bail early.
            string configured = FeederSettings.ModelFile?.Value;
            // "none" in any letter case turns the custom model off, so ApplyToPrefab keeps the
            // chest visuals.
            if (string.Equals(configured, "none", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A null or empty setting falls back to the default file name.
            if (string.IsNullOrEmpty(configured))
            {
                configured = "FreyjasFeeder.obj";
            }

            // Directories are tried in this order and the first hit wins, so a file beside the
            // plugin takes precedence over one in a models folder. Null roots become "" and are
            // skipped by the loop below.
            string[] baseDirs = new string[]
            {
                FreyjasFeederPlugin.PluginDirectory ?? "",
                Path.Combine(FreyjasFeederPlugin.PluginDirectory ?? "", "models"),
                Path.Combine(BepInEx.Paths.PluginPath ?? "", "FreyjasFeeder"),
                Path.Combine(BepInEx.Paths.PluginPath ?? "", "FreyjasFeeder", "models"),
                // Dev-machine fallback:
                @"C:\Users\melbero\Documents\MyMods\FreyjasFeeder",
            };

            // These names are tried in each directory in order. The second entry forces an .obj
            // extension, so "Trough.fbx" is also looked for as "Trough.obj". The lowercase entry
            // covers case-sensitive file systems. With the default setting, some names repeat,
            // which only repeats the same check.
            string[] candidateNames = new string[]
            {
                configured,
                Path.GetFileNameWithoutExtension(configured) + ".obj",
                "FreyjasFeeder.obj",
                "freyjasfeeder.obj",
            };

            for (int d = 0; d < baseDirs.Length; d++)
            {
                string dir = baseDirs[d];
                // Without this skip, an empty root would make Path.Combine return a bare file
                // name, which would be resolved against the working directory.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }
                for (int n = 0; n < candidateNames.Length; n++)
                {
                    string candidate = Path.Combine(dir, candidateNames[n]);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            // A null return tells ApplyToPrefab to leave the prefab untouched.
            return null;
        }

        // -----------------------------------------------------------------
        //  Shader discovery
        // -----------------------------------------------------------------

        /// <summary>
        /// Picks a usable shader for our OBJ-loaded model. Preference order:
        ///   1. "Custom/Creature"
        ///   2. Borrow the shader from any live vanilla creature prefab
        ///   3. "Standard"
        ///   4. "Unlit/Texture"
        ///   5. Borrow from the given prefab's own renderers
        ///   6. Last resort Hidden/InternalErrorShader
        /// </summary>
        internal static Shader FindModelShader(GameObject prefab)
        {
            // Priority 1: Custom/Creature — Valheim's custom creature shader.
            Shader shader = Shader.Find("Custom/Creature");
            if (shader != null)
            {
                return shader;
            }

            // Priority 2: Borrow from a live creature prefab.
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                // Only the first renderer found under each creature is examined.
                string[] creatureList = new string[]
                {
                    "Greydwarf", "Boar", "Deer", "Wolf", "Lox",
                };
                for (int i = 0; i < creatureList.Length; i++)
                {
                    GameObject creature = ZNetScene.instance.GetPrefab(creatureList[i]);
                    if (creature == null)
                    {
                        continue;
                    }
                    Renderer r = creature.GetComponentInChildren<Renderer>(true);
                    if (r != null && r.sharedMaterial != null
                        && r.sharedMaterial.shader != null)
                    {
                        string name = r.sharedMaterial.shader.name;
                        // Every shader is accepted except one whose name contains "Piece" but not
                        // "Creature". A rejected shader moves the search on to the next creature.
                        if (name.Contains("Creature") || !name.Contains("Piece"))
                        {
                            FreyjasFeederPlugin.Log.LogInfo(
                                "Freyja's Feeder: borrowed shader '" + name + "' from " + creatureList[i]);
                            return r.sharedMaterial.shader;
                        }
                    }
                }
            }

            // Priority 3: Standard.
            shader = Shader.Find("Standard");
            if (shader != null)
            {
                return shader;
            }

            // Priority 4: Unlit/Texture.
            shader = Shader.Find("Unlit/Texture");
            if (shader != null)
            {
                return shader;
            }

            // Priority 5: Borrow from the prefab's own renderers (vanilla chest materials).
            Renderer pr = prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null;
            if (pr != null && pr.sharedMaterial != null && pr.sharedMaterial.shader != null)
            {
                return pr.sharedMaterial.shader;
            }

            // Priority 6: Last resort.
            return Shader.Find("Hidden/InternalErrorShader");
        }

        // -----------------------------------------------------------------
        //  Piece icon
        // -----------------------------------------------------------------

        /// <summary>
        /// Attempts to load an icon image from the plugin folder (under the same base directories
        /// as the model file). Returns null if nothing is found. Supports .png and .jpg.
        /// </summary>
        internal static Sprite LoadPieceIcon()
        {
            // This list is shorter than the one in FindModelPath and has no models subfolder under
            // PluginPath.
            string[] baseDirs = new string[]
            {
                FreyjasFeederPlugin.PluginDirectory ?? "",
                Path.Combine(FreyjasFeederPlugin.PluginDirectory ?? "", "models"),
                Path.Combine(BepInEx.Paths.PluginPath ?? "", "FreyjasFeeder"),
                @"C:\Users\melbero\Documents\MyMods\FreyjasFeeder",
            };

            // A .jpg is checked before a .png of the same name, so the .jpg wins when both exist.
            string[] candidateNames = new string[]
            {
                "FreyjasFeeder_icon.jpg", "FreyjasFeeder_icon.png",
                "freyjasfeeder_icon.jpg", "freyjasfeeder_icon.png",
                "FreyjasFeeder.jpg", "FreyjasFeeder.png",
            };

            for (int d = 0; d < baseDirs.Length; d++)
            {
                string dir = baseDirs[d];
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }
                for (int n = 0; n < candidateNames.Length; n++)
                {
                    string candidate = Path.Combine(dir, candidateNames[n]);
                    if (File.Exists(candidate))
                    {
                        try
                        {
                            byte[] bytes = File.ReadAllBytes(candidate);
                            // 2x2 is only a placeholder size, because LoadImage resizes the
                            // texture to the decoded image. If the bytes are not a PNG or JPG,
                            // LoadImage returns false and the search continues.
                            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if (ImageConversion.LoadImage(tex, bytes))
                            {
                                FreyjasFeederPlugin.Log.LogInfo(
                                    "Freyja's Feeder: loaded piece icon from " + candidate);
                                // The rect covers the whole texture, and the pivot sits at its
                                // centre.
                                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A read or decode error is only logged, and the next candidate is
                            // still tried.
                            FreyjasFeederPlugin.Log.LogWarning(
                                "Freyja's Feeder: failed to load icon from " + candidate + ": " + ex.Message);
                        }
                    }
                }
            }
            return null;
        }

        // -----------------------------------------------------------------
        //  Prefab-level model application
        // -----------------------------------------------------------------

        /// <summary>
        /// Applies the OBJ model to a cloned piece_chest_wood prefab at load time.
        /// </summary>
        internal static void ApplyToPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            string modelPath = FindModelPath();
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            {
                FreyjasFeederPlugin.Log.LogInfo(
                    "Freyja's Feeder: no custom model file found. Retaining base chest visuals.");
                return;
            }

            Shader shader = FindModelShader(prefab);
            GameObject loaded = ObjLoader.Load(modelPath, shader);
            if (loaded == null)
            {
                FreyjasFeederPlugin.Log.LogWarning(
                    "Freyja's Feeder: failed to load model from " + modelPath +
                    ". Retaining base chest visuals.");
                return;
            }

            // The strip has to run before the model is parented. It walks every child and exempts
            // only objects named "Mesh" or "FeederModel", so it would otherwise also blank the
            // model's own child meshes and renderers.
            StripOriginalVisualsAndColliders(prefab);
            // The root scale is reset so that the model's size comes only from ApplyTransform.
            prefab.transform.localScale = Vector3.one;

            // The "FeederModel" name is how instances recognise that they already wear the model.
            loaded.name = "FeederModel";
            // Passing false keeps the loaded local values, so ApplyTransform positions the model
            // relative to the piece root.
            loaded.transform.SetParent(prefab.transform, false);

            ApplyTransform(loaded.transform);
            // The whole model hierarchy takes the piece root's layer, like the chest parts it
            // replaces.
            SetLayerRecursive(loaded, prefab.layer);

            // Only the first BoxCollider under the model is enabled. With the chest colliders
            // disabled above, it is the piece's only collider. A model without a BoxCollider
            // leaves the piece with no enabled collider.
            BoxCollider modelCollider = loaded.GetComponentInChildren<BoxCollider>(true);
            if (modelCollider != null) modelCollider.enabled = true;

            // Once these references are cleared, WearNTear and Container have no chest state
            // objects left to switch on.
            ClearWearNTearVisuals(prefab);
            ClearContainerVisuals(prefab);

            // The template is a child of the prefab itself, so instances cloned from the prefab
            // already carry a "FeederModel" child.
            ModelRootTemplate = loaded;

            FreyjasFeederPlugin.Log.LogInfo(
                "Freyja's Feeder: applied custom model " + Path.GetFileName(modelPath) +
                " to prefab.");
        }

        // -----------------------------------------------------------------
        //  Per-instance visual restoration
        // -----------------------------------------------------------------

        /// <summary>
        /// Makes sure a live chest instance shows its OBJ model rather than the base
        /// chest mesh inherited from the cloned prefab.
        /// </summary>
        internal static void EnsureVisuals(GameObject instance)
        {
            // If no model was applied at load, instances keep the chest visuals.
            if (instance == null || ModelRootTemplate == null)
            {
                return;
            }

            // Already wearing our model?
            if (instance.transform.Find("FeederModel") != null)
            {
                return;
            }

            StripOriginalVisualsAndColliders(instance);

            // Instantiating without a parent and then calling SetParent(false) keeps the
            // template's world placement from carrying over.
            GameObject model = UnityEngine.Object.Instantiate(ModelRootTemplate);
            model.name = "FeederModel";
            model.transform.SetParent(instance.transform, false);
            ApplyTransform(model.transform);
            SetLayerRecursive(model, instance.layer);
            BoxCollider modelCollider = model.GetComponentInChildren<BoxCollider>(true);
            if (modelCollider != null) modelCollider.enabled = true;
            ClearWearNTearVisuals(instance);
            ClearContainerVisuals(instance);
        }

        /// <summary>
        /// Retries shader assignment on our feeder's model if we previously used a
        /// fallback shader and a Creature shader is now findable.
        /// </summary>
        internal static void TryUpgradeShader(GameObject prefab)
        {
            // Once a Creature shader is confirmed, every later call returns here. Until then, each
            // call retries the lookup.
            if (s_shaderRefreshed || ModelRootTemplate == null)
            {
                return;
            }

            // Only the first MeshRenderer's material is inspected or changed, both here and on the
            // instances below.
            MeshRenderer renderer = ModelRootTemplate.GetComponentInChildren<MeshRenderer>(true);
            if (renderer == null || renderer.sharedMaterial == null)
            {
                return;
            }

            string currentShader = renderer.sharedMaterial.shader != null
                ? renderer.sharedMaterial.shader.name : "";
            // The model already uses a creature shader, so this is recorded as done and nothing
            // changes.
            if (currentShader.Contains("Creature"))
            {
                s_shaderRefreshed = true;
                return;
            }

            Shader newShader = FindModelShader(prefab);
            // Only a shader whose name contains "Creature" counts as an upgrade. Standard and the
            // other fallbacks never replace the current shader.
            if (newShader != null && newShader.name.Contains("Creature"))
            {
                renderer.sharedMaterial.shader = newShader;
                s_shaderRefreshed = true;
                FreyjasFeederPlugin.Log.LogInfo(
                    "Freyja's Feeder: upgraded model shader to " + newShader.name);

                // Also refresh any instances that are already in the scene.
                FeederController[] instances = UnityEngine.Object.FindObjectsByType<FeederController>(
                    FindObjectsSortMode.None);
                for (int i = 0; i < instances.Length; i++)
                {
                    Transform model = instances[i].transform.Find("FeederModel");
                    // An instance without the model child still uses the chest visuals and is left
                    // alone.
                    if (model == null) continue;
                    MeshRenderer mr = model.GetComponentInChildren<MeshRenderer>(true);
                    if (mr != null && mr.sharedMaterial != null)
                    {
                        mr.sharedMaterial.shader = newShader;
                    }
                }
            }
        }

        // -----------------------------------------------------------------
        //  Internal helpers
        // -----------------------------------------------------------------

        private static void ApplyTransform(Transform t)
        {
            // Scale is clamped to 0.1–5, so a setting of 10 becomes 5. Unset settings give an
            // identity transform.
            float scale = Mathf.Clamp(FeederSettings.ModelScale?.Value ?? 1f, 0.1f, 5f);
            float rotY = FeederSettings.ModelRotationY?.Value ?? 0f;
            float offsetX = FeederSettings.ModelOffsetX?.Value ?? 0f;
            float offsetY = FeederSettings.ModelOffsetY?.Value ?? 0f;
            float offsetZ = FeederSettings.ModelOffsetZ?.Value ?? 0f;

            t.localPosition = new Vector3(offsetX, offsetY, offsetZ);
            // Rotation is applied only around the vertical axis.
            t.localRotation = Quaternion.Euler(0f, rotY, 0f);
            t.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Detaches the original MeshFilter meshes and disables the renderers and colliders
        /// on the vanilla chest so the OBJ model is the sole visible and touchable thing.
        /// Objects named "Mesh" or "FeederModel" are left alone.
        /// </summary>
        private static void StripOriginalVisualsAndColliders(GameObject go)
        {
            // Detach vanilla meshes, keeping the MeshFilter/MeshRenderer components in place.
            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                // The exemption matches the object's own name only, so children of an exempt
                // object are still stripped.
                if (filters[i].gameObject.name == "Mesh" || filters[i].gameObject.name == "FeederModel")
                {
                    continue;
                }
                // The MeshFilter stays in place but has nothing to draw.
                filters[i].sharedMesh = null;
            }

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].gameObject.name == "Mesh" || renderers[i].gameObject.name == "FeederModel")
                {
                    continue;
                }
                renderers[i].enabled = false;
            }

            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i].gameObject.name == "Mesh" || colliders[i].gameObject.name == "FeederModel")
                {
                    continue;
                }
                colliders[i].enabled = false;
            }
        }

        /// <summary>
        /// Nulls out WearNTear visual GameObjects and turns off roof and support wear.
        /// </summary>
        private static void ClearWearNTearVisuals(GameObject go)
        {
            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt == null)
            {
                return;
            }

            wnt.m_new = null;
            wnt.m_worn = null;
            wnt.m_broken = null;
            wnt.m_wet = null;
            wnt.m_snow = null;
            wnt.m_snowWorn = null;
            wnt.m_snowBroken = null;
            // The feeder takes no wear from a missing roof or from lack of support.
            wnt.m_noRoofWear = true;
            wnt.m_noSupportWear = true;
        }

        /// <summary>
        /// Nulls out the Container's open/closed visual GameObjects.
        /// </summary>
        private static void ClearContainerVisuals(GameObject go)
        {
            Container container = go.GetComponent<Container>();
            if (container == null)
            {
                return;
            }
            container.m_open = null;
            container.m_closed = null;
        }

        /// <summary>
        /// Recursion is depth-first and gives every descendant the same layer.
        /// </summary>
        private static void SetLayerRecursive(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }
            go.layer = layer;
            for (int i = 0; i < go.transform.childCount; i++)
            {
                SetLayerRecursive(go.transform.GetChild(i).gameObject, layer);
            }
        }
    }
}
