/*
 * On the WebGL player, replaces materials whose shaders are missing, error shaders or legacy
 * built-in shaders with a URP lit shader. It also disables decal projectors that have an unusable
 * material or a blob-shadow name, and gives blob-shadow and tank-parented decals a
 * semi-transparent black quad instead. ApplyNow runs these three steps before the first scene's
 * objects awake, after the first scene loads, and on every later sceneLoaded event. The order
 * matters: HideBrokenDecals disables blob-named decals first, so InstallBlobShadowFallbacks then
 * sees them as disabled and gives each one a quad. The water helpers only compute a pose or color,
 * or place a given transform.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Zalritor
{
    /// <summary>
    /// WebGL/WebGPU stability pass: hide broken decals, cheaply replace error shaders,
    /// and add simple blob shadow fallbacks.
    /// </summary>
    public static class WebGLRenderHardening
    {
        /// <summary>
        /// Used when neither dye nor turbidity qualifies in ResolveFallbackWaterColor; its alpha
        /// matches the 0.88 that method forces on the colors it accepts.
        /// </summary>
        public static readonly Color FallbackWaterColor = new Color(0.10f, 0.38f, 0.52f, 0.88f);
        public const string WaterFallbackChildName = "WebGLWaterFallback";
        /// <summary>
        /// InstallBlobShadowFallbacks looks for a child with this name to skip decals it has
        /// already handled, so repeated ApplyNow calls never stack quads.
        /// </summary>
        public const string BlobFallbackChildName = "BlobShadowFallback";

        /// <summary>
        /// Runs when the first scene's objects are in memory but before their Awake; the
        /// AfterSceneLoad pass repeats the work once Awake has run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyBeforeSceneLoad()
        {
            ApplyNow();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyAfterSceneLoad()
        {
            ApplyNow();
            // Removing before adding keeps a single subscription even if this method runs more
            // than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Subscribed only after the first scene has loaded, so this covers later loads, additive
        /// ones included, since the mode is ignored.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyNow();
        }

        private static bool IsWebGpuPlayer()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.WebGPU;
        }

        public static void ApplyNow()
        {
            // The editor reports its own platform here, so play mode in the editor changes
            // nothing.
            if (Application.platform != RuntimePlatform.WebGLPlayer)
            {
                return;
            }

            ReplaceBrokenShaders();
            HideBrokenDecals();
            InstallBlobShadowFallbacks();
        }

        /// <summary>
        /// A null shader counts as broken, as does any name starting with Hidden/InternalError, the
        /// prefix of Unity's magenta error shader.
        /// </summary>
        public static bool IsBrokenShader(Shader shader)
        {
            if (shader == null)
            {
                return true;
            }

            string name = shader.name;
            return name == "Hidden/InternalErrorShader"
                || name.StartsWith("Hidden/InternalError", StringComparison.Ordinal);
        }

        /// <summary>
        /// HideBrokenDecals and InstallBlobShadowFallbacks share this test, so a decal counted as
        /// broken by one is also counted as broken by the other.
        /// </summary>
        public static bool ShouldHideDecal(Material material)
        {
            return material == null || IsBrokenShader(material.shader);
        }

        /// <summary>
        /// Case-insensitive substring test, so "Tank_blobshadow" matches; null or empty names give
        /// false.
        /// </summary>
        public static bool IsBlobShadowProjectorName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOf("BlobShadow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The pivot passes through unchanged; only the X and Z of the scale are used, sign
        /// dropped, and Y is always 1. Example: scale (10, 1, -50) gives (32, 1, 50); scale (1, 1,
        /// 1.5) gives (4000, 1, 4000).
        /// </summary>
        public static void GetFallbackWaterPose(
            Vector3 pivot,
            Vector3 lossyScale,
            out Vector3 position,
            out Vector3 worldScale)
        {
            position = pivot;

            float absX = Mathf.Abs(lossyScale.x);
            float absZ = Mathf.Abs(lossyScale.z);

            // Only when both axes are under 2 does the fixed 4000 by 4000 size apply; if either
            // axis is 2 or more, each axis is floored at 32 instead.
            if (absX < 2f && absZ < 2f)
            {
                worldScale = new Vector3(4000f, 1f, 4000f);
            }
            else
            {
                worldScale = new Vector3(
                    Mathf.Max(32f, absX),
                    1f,
                    Mathf.Max(32f, absZ));
            }
        }

        /// <summary>
        /// Turbidity is tried before dye. A color qualifies when its alpha is above 0.01 and its
        /// brightest channel is below 0.85, so near-white or transparent inputs fall through.
        /// Example: turbidity (0.2, 0.5, 0.6, 1) returns (0.2, 0.5, 0.6, 0.88).
        /// </summary>
        public static Color ResolveFallbackWaterColor(Color dye, Color turbidity)
        {
            if (turbidity.a > 0.01f && turbidity.maxColorComponent < 0.85f)
            {
                return new Color(turbidity.r, turbidity.g, turbidity.b, 0.88f);
            }

            if (dye.a > 0.01f && dye.maxColorComponent < 0.85f)
            {
                return new Color(dye.r, dye.g, dye.b, 0.88f);
            }

            return FallbackWaterColor;
        }

        public static void ApplyFallbackWaterTransform(
            Transform water,
            Transform fallback,
            Vector3 pivot,
            Vector3 lossyScale)
        {
            if (water == null || fallback == null)
            {
                return;
            }

            GetFallbackWaterPose(pivot, lossyScale, out Vector3 position, out Vector3 worldScale);

            // worldPositionStays is false, so the local values set below are relative to the water
            // transform.
            fallback.SetParent(water, false);
            fallback.localPosition = Vector3.zero;
            // Tilting 90 degrees about X lays the quad's XY plane flat in XZ, which is why
            // worldScale.z feeds the local Y scale.
            fallback.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Dividing by the parent's lossy scale makes the child's world size equal worldScale;
            // the 0.0001 floor prevents division by zero. Example: lossy X of 10 with world X of
            // 32 gives local X 3.2.
            fallback.localScale = new Vector3(
                worldScale.x / Mathf.Max(0.0001f, Mathf.Abs(lossyScale.x)),
                worldScale.z / Mathf.Max(0.0001f, Mathf.Abs(lossyScale.z)),
                1f);
            // Set after parenting, so the world pivot overrides the zero local position above.
            fallback.position = position;
            fallback.gameObject.layer = 0;
        }

        private static void InstallSimpleWater()
        {
        }

        private static void ApplyPipeline()
        {
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            if (asset == null)
            {
                return;
            }

            asset.supportsHDR = false;
            asset.msaaSampleCount = 1;
            asset.supportsCameraOpaqueTexture = false;
            // Lower render scales are kept; only values above 1 are capped.
            asset.renderScale = Mathf.Min(asset.renderScale, 1f);

            DisableDecalFeatures(asset);
        }

        /// <summary>
        /// Reads the asset's non-public renderer data list by reflection and returns without change
        /// if the field or the list is absent. Every feature whose type name contains "Decal", any
        /// case, is deactivated. Any exception is logged as a warning instead of being thrown.
        /// </summary>
        private static void DisableDecalFeatures(UniversalRenderPipelineAsset asset)
        {
            try
            {
                FieldInfo field = typeof(UniversalRenderPipelineAsset).GetField(
                    "m_RendererDataList",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null)
                {
                    return;
                }

                ScriptableRendererData[] list = field.GetValue(asset) as ScriptableRendererData[];
                if (list == null)
                {
                    return;
                }

                for (int i = 0; i < list.Length; i++)
                {
                    ScriptableRendererData data = list[i];
                    if (data == null)
                    {
                        continue;
                    }

                    List<ScriptableRendererFeature> features = data.rendererFeatures;
                    if (features == null)
                    {
                        continue;
                    }

                    for (int f = 0; f < features.Count; f++)
                    {
                        ScriptableRendererFeature feature = features[f];
                        if (feature == null)
                        {
                            continue;
                        }

                        string typeName = feature.GetType().Name;
                        if (typeName.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            feature.SetActive(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WebGLRenderHardening] decal disable failed: " + ex.Message);
            }
        }

        private static void ApplyQuality()
        {
            QualitySettings.antiAliasing = 0;
            QualitySettings.softParticles = false;
            QualitySettings.realtimeReflectionProbes = false;
            QualitySettings.shadows = ShadowQuality.HardOnly;
            QualitySettings.shadowResolution = ShadowResolution.Low;
            QualitySettings.shadowCascades = 1;
            // A shadow distance already under 60 is kept.
            QualitySettings.shadowDistance = Mathf.Min(QualitySettings.shadowDistance, 60f);
        }

        private static void ApplyTerrains()
        {
            // The keyword is cleared globally as well as on each terrain's template material
            // below.
            Shader.DisableKeyword("_TERRAIN_8_LAYERS");

            Terrain[] terrains = Terrain.activeTerrains;
            if (terrains == null)
            {
                return;
            }

            for (int i = 0; i < terrains.Length; i++)
            {
                Terrain terrain = terrains[i];
                if (terrain == null)
                {
                    continue;
                }

                terrain.drawInstanced = false;
                terrain.drawTreesAndFoliage = false;

                Material templateMat = terrain.materialTemplate;
                if (templateMat != null)
                {
                    templateMat.DisableKeyword("_TERRAIN_8_LAYERS");
                    templateMat.DisableKeyword("_NORMALMAP");
                    templateMat.DisableKeyword("_MASKMAP");
                    templateMat.DisableKeyword("_TERRAIN_BLEND_HEIGHT");
                    if (templateMat.HasProperty("_EnableHeightBlend"))
                    {
                        templateMat.SetFloat("_EnableHeightBlend", 0f);
                    }

                    if (templateMat.HasProperty("_EnableInstancedPerPixelNormal"))
                    {
                        templateMat.SetFloat("_EnableInstancedPerPixelNormal", 0f);
                    }
                }

                // Keeps only the first four layers by index, writing a new array into the terrain
                // data; for example, six layers become layers 0 to 3.
                TerrainData data = terrain.terrainData;
                if (data != null && data.terrainLayers != null && data.terrainLayers.Length > 4)
                {
                    TerrainLayer[] simplified = new TerrainLayer[4];
                    Array.Copy(data.terrainLayers, simplified, 4);
                    data.terrainLayers = simplified;
                }
            }
        }

        /// <summary>
        /// Prefers Simple Lit, then Lit; if neither is found, nothing is changed. Because
        /// sharedMaterials is edited, the shared Material itself changes for every renderer using
        /// it, and a material swapped once no longer matches on later passes. The search includes
        /// inactive objects.
        /// </summary>
        private static void ReplaceBrokenShaders()
        {
            Shader fallback = Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Universal Render Pipeline/Lit");
            if (fallback == null)
            {
                return;
            }

            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material == null || material.shader == null)
                    {
                        continue;
                    }

                    string name = material.shader.name;
                    // Legacy Standard, Standard (Specular setup) and Nature/Soft Occlusion shaders
                    // are replaced too, not only error shaders.
                    if (IsBrokenShader(material.shader)
                        || name == "Standard"
                        || name == "Standard (Specular setup)"
                        || name.StartsWith("Nature/Soft Occlusion", StringComparison.Ordinal))
                    {
                        material.shader = fallback;
                    }
                }
            }
        }

        private static void HideBrokenDecals()
        {
            DecalProjector[] decals = UnityEngine.Object.FindObjectsByType<DecalProjector>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            if (decals == null)
            {
                return;
            }

            for (int i = 0; i < decals.Length; i++)
            {
                DecalProjector decal = decals[i];
                if (decal == null)
                {
                    continue;
                }

                bool broken = ShouldHideDecal(decal.material);
                bool blob = IsBlobShadowProjectorName(decal.name);
                if (broken || blob)
                {
                    // Only the component is disabled; its GameObject stays active, so children
                    // such as the fallback quad still render.
                    decal.enabled = false;
                }
            }
        }

        private static void InstallBlobShadowFallbacks()
        {
            DecalProjector[] decals = UnityEngine.Object.FindObjectsByType<DecalProjector>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            if (decals == null)
            {
                return;
            }

            // Prefers Unlit, then Simple Lit, then Sprites/Default; with none available, no quads
            // are made.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return;
            }

            for (int i = 0; i < decals.Length; i++)
            {
                DecalProjector decal = decals[i];
                if (decal == null)
                {
                    continue;
                }

                // The same substring test as IsBlobShadowProjectorName; a second route in is a
                // decal whose direct parent's name contains "Tank".
                bool isBlob = decal.name.IndexOf("BlobShadow", StringComparison.OrdinalIgnoreCase) >= 0;
                Transform parent = decal.transform.parent;
                bool isTankShadow = parent != null
                    && parent.name.IndexOf("Tank", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isBlob && !isTankShadow)
                {
                    continue;
                }

                if (decal.transform.Find(BlobFallbackChildName) != null)
                {
                    continue;
                }

                // A working, enabled decal keeps projecting and gets no quad. Every blob-named
                // decal has already been disabled by HideBrokenDecals, so it always passes; a
                // tank-parented decal passes only when broken or already disabled.
                if (decal.enabled && !ShouldHideDecal(decal.material))
                {
                    continue;
                }

                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = BlobFallbackChildName;
                quad.transform.SetParent(decal.transform, false);
                // The quad's plane matches the decal's local XY size plane, with a small offset
                // along the decal's local Z.
                quad.transform.localPosition = new Vector3(0f, 0f, 0.02f);
                quad.transform.localRotation = Quaternion.identity;
                // Example: decal size (8, 8) gives 3.6 per side; size (4, 4) gives 1.8, raised to
                // the 2.4 minimum.
                quad.transform.localScale = new Vector3(
                    Mathf.Max(2.4f, decal.size.x * 0.45f),
                    Mathf.Max(2.4f, decal.size.y * 0.45f),
                    1f);

                Collider coll = quad.GetComponent<Collider>();
                if (coll != null)
                {
                    // The primitive's collider is removed so the shadow quad never takes part in
                    // physics; Destroy takes effect at the end of the frame.
                    UnityEngine.Object.Destroy(coll);
                }

                MeshRenderer mr = quad.GetComponent<MeshRenderer>();
                if (mr == null)
                {
                    continue;
                }

                // Each quad gets its own new material instance.
                Material material = new Material(shader);
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", new Color(0f, 0f, 0f, 0.35f));
                }
                else
                {
                    material.color = new Color(0f, 0f, 0f, 0.35f);
                }

                // When the shader exposes _Surface, the URP transparent setup is applied: alpha
                // blending, no depth write, the transparent keyword and queue. Otherwise only the
                // color is set.
                if (material.HasProperty("_Surface"))
                {
                    material.SetFloat("_Surface", 1f);
                    material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                    material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                    material.SetFloat("_ZWrite", 0f);
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.renderQueue = (int)RenderQueue.Transparent;
                }

                mr.sharedMaterial = material;
                // The quad itself neither casts nor receives shadows.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }
    }
}
