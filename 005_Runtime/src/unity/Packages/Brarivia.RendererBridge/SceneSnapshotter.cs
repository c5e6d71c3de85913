/*
 * Builds one render snapshot per Capture call by a depth-first walk of the active scene's roots,
 * then picks the active camera, sorts the unsupported-component tally and copies counts into the
 * shared diagnostics. Encoded mesh bytes and their hashes are cached per Mesh across captures,
 * while the material, texture and light tallies are rebuilt on each capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarivia.UnityContracts.V1;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brarivia.RendererBridge.Scene
{
  // Walks the active scene into a SceneSnapshot: one entity per GameObject (local transform under its parent),
  // mesh renderers with their mesh asset and materials, cameras, lights and the active camera. Mesh assets are
  // encoded once per mesh and keyed by content hash. Renderers the contract cannot carry are reported as unsupported.
  public sealed class SceneSnapshotter
  {
    /// <summary>
    /// Cap on example object names kept per unsupported component type; the count still includes
    /// every occurrence.
    /// </summary>
    private const int MaxExamples = 5;
    private readonly BridgeDiagnostics _diagnostics;
    /// <summary>
    /// Lives as long as the snapshotter, so a mesh is encoded and hashed only on its first capture;
    /// a mesh whose encoding failed is not stored and is tried again next time.
    /// </summary>
    private readonly Dictionary<Mesh, KeyValuePair<string, BridgeAssetPayload>> _meshes = new Dictionary<Mesh, KeyValuePair<string, BridgeAssetPayload>>();
    private long _snapshotId;
    public SceneSnapshotter(BridgeDiagnostics diagnostics) { _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics)); }
    public SceneSnapshot Capture(long sequence)
    {
      // Ids rise by one per capture, starting at 1; the sequence is whatever the caller passes.
      var snapshot = new SceneSnapshot { Id = ++_snapshotId, Sequence = sequence };
      var unsupported = new Dictionary<string, List<string>>(StringComparer.Ordinal);
      var materials = new HashSet<Material>(); var textures = new HashSet<Texture>(); var lights = 0; Camera firstCamera = null;
      foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) Walk(root.transform, snapshot, unsupported, materials, textures, ref lights, ref firstCamera);
      var main = Camera.main;
      // Camera.main is used only when it belongs to the active scene; otherwise the first active
      // camera met in walk order wins, and with none the id is null.
      var active = main != null && main.gameObject.scene == SceneManager.GetActiveScene() ? main : firstCamera;
      snapshot.ActiveCameraId = active == null ? null : EntityId(active.gameObject);
      // Sorted by type name so the list order is stable between captures; examples keep at most
      // five names in walk order.
      foreach (var entry in unsupported.OrderBy(e => e.Key, StringComparer.Ordinal))
        snapshot.UnsupportedComponents.Add(new UnityRenderUnsupportedComponent { Component = entry.Key, Count = entry.Value.Count, Examples = entry.Value.Take(MaxExamples).ToList() });
      _diagnostics.EntityCount = snapshot.Entities.Count;
      // Counts distinct asset hashes, so meshes with identical encoded bytes count once.
      _diagnostics.MeshCount = snapshot.Assets.Count;
      _diagnostics.MaterialCount = materials.Count;
      _diagnostics.TextureCount = textures.Count;
      _diagnostics.LightCount = lights;
      // Cleared before refilling so types absent from this capture don't linger from the previous
      // one.
      _diagnostics.UnsupportedComponents.Clear(); _diagnostics.UnsupportedExamples.Clear();
      foreach (var entry in snapshot.UnsupportedComponents) { _diagnostics.UnsupportedComponents[entry.Component] = (int)entry.Count; _diagnostics.UnsupportedExamples[entry.Component] = entry.Examples; }
      return snapshot;
    }
    /// <summary>
    /// Walk uses the same id for an entity and for its children's ParentId, which is how the
    /// hierarchy is linked.
    /// </summary>
    public static string EntityId(GameObject gameObject) { return "entity_" + gameObject.GetInstanceID(); }
    private void Walk(Transform transform, SceneSnapshot snapshot, Dictionary<string, List<string>> unsupported, HashSet<Material> materials, HashSet<Texture> textures, ref int lights, ref Camera firstCamera)
    {
      var gameObject = transform.gameObject;
      var entity = new UnityRenderEntity
      {
        EntityId = EntityId(gameObject), Name = gameObject.name, Active = gameObject.activeInHierarchy,
        Transform = new UnityRenderTransform { Position = Vector(transform.localPosition), Rotation = new UnityRenderQuaternion { X = transform.localRotation.x, Y = transform.localRotation.y, Z = transform.localRotation.z, W = transform.localRotation.w }, Scale = Vector(transform.localScale), ParentId = transform.parent == null ? null : EntityId(transform.parent.gameObject) }
      };
      // Particle systems and every renderer except MeshRenderer are tallied by type name, with
      // this object's name as an example.
      foreach (var component in gameObject.GetComponents<Component>())
        if (component is ParticleSystem || component is Renderer && !(component is MeshRenderer)) Note(unsupported, component.GetType().Name, gameObject.name);
      var renderer = gameObject.GetComponent<MeshRenderer>(); var filter = gameObject.GetComponent<MeshFilter>();
      // A mesh is sent only for an enabled renderer whose filter holds a mesh; otherwise the
      // entity still appears, without mesh or materials.
      if (renderer != null && renderer.enabled && filter != null && filter.sharedMesh != null)
      {
        if (TryMesh(filter.sharedMesh, snapshot, out var hash))
        {
          // Null material slots are dropped, so MaterialIds can be shorter than the renderer's
          // slot count.
          entity.Materials = renderer.sharedMaterials.Where(m => m != null).Select(m => Material(m, materials, textures)).ToList();
          entity.Mesh = new UnityRenderMesh { AssetHash = hash, MaterialIds = entity.Materials.Select(m => m.MaterialId).ToList() };
        }
        else Note(unsupported, "MeshRenderer", gameObject.name);
      }
      var camera = gameObject.GetComponent<Camera>();
      // A disabled camera component is skipped, but an enabled one on an inactive object is still
      // described; only an active-and-enabled camera can become the fallback.
      if (camera != null && camera.enabled)
      {
        if (firstCamera == null && camera.isActiveAndEnabled) firstCamera = camera;
        entity.Camera = camera.orthographic
          ? (UnityRenderCamera)new UnityRenderOrthographicCamera { Kind = "orthographic", Size = camera.orthographicSize, NearClip = camera.nearClipPlane, FarClip = camera.farClipPlane }
          : new UnityRenderPerspectiveCamera { Kind = "perspective", VerticalFovDegrees = camera.fieldOfView, NearClip = camera.nearClipPlane, FarClip = camera.farClipPlane };
      }
      var light = gameObject.GetComponent<Light>();
      // Counted whenever the component is enabled, even on an inactive object; directional and
      // spot keep their kind, and any other light type is sent as a point light.
      if (light != null && light.enabled)
      {
        lights++;
        var color = Color(light.color); var shadows = light.shadows != LightShadows.None;
        switch (light.type)
        {
          case LightType.Directional: entity.Light = new UnityRenderDirectionalLight { Kind = "directional", Color = color, Intensity = light.intensity, CastsShadows = shadows }; break;
          case LightType.Spot: entity.Light = new UnityRenderSpotLight { Kind = "spot", Color = color, Intensity = light.intensity, Range = light.range, InnerAngleDegrees = light.innerSpotAngle, OuterAngleDegrees = light.spotAngle, CastsShadows = shadows }; break;
          default: entity.Light = new UnityRenderPointLight { Kind = "point", Color = color, Intensity = light.intensity, Range = light.range, CastsShadows = shadows }; break;
        }
      }
      // Added before its children, so every parent precedes its children in Entities.
      snapshot.Entities.Add(entity);
      foreach (Transform child in transform) Walk(child, snapshot, unsupported, materials, textures, ref lights, ref firstCamera);
    }
    private bool TryMesh(Mesh mesh, SceneSnapshot snapshot, out string hash)
    {
      if (!_meshes.TryGetValue(mesh, out var asset))
      {
        byte[] bytes;
        try { bytes = BridgeMeshPayload.Encode(mesh); }
        catch (Exception error) { Debug.LogWarning("[BrariviaRendererBridge] mesh '" + mesh.name + "' skipped: " + error.Message); hash = null; return false; }
        asset = new KeyValuePair<string, BridgeAssetPayload>(BridgeHash.Sha256(bytes), new BridgeAssetPayload { Bytes = bytes, Kind = "mesh", ContentType = "application/json" });
        _meshes[mesh] = asset;
      }
      // Registered again on every capture that uses the mesh, since each snapshot carries its own
      // asset map.
      snapshot.Assets[asset.Key] = asset.Value;
      hash = asset.Key;
      return true;
    }
    private static UnityRenderMaterial Material(Material material, HashSet<Material> materials, HashSet<Texture> textures)
    {
      materials.Add(material);
      // Only the main texture counts toward the texture tally.
      if (material.mainTexture != null) textures.Add(material.mainTexture);
      return new UnityRenderMaterial
      {
        MaterialId = "material_" + material.GetInstanceID(),
        BaseColor = Color(material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : material.color),
        Metallic = material.GetFloat("_Metallic"), Roughness = 1f - material.GetFloat("_Smoothness"),
        EmissiveColor = Color(material.GetColor("_EmissionColor")),
        DoubleSided = material.HasProperty("_Cull") && material.GetFloat("_Cull") == 0f
      };
    }
    private static void Note(Dictionary<string, List<string>> unsupported, string component, string example)
    {
      if (!unsupported.TryGetValue(component, out var examples)) unsupported[component] = examples = new List<string>();
      examples.Add(example);
    }
    private static UnityRenderVector3 Vector(Vector3 value) { return new UnityRenderVector3 { X = value.x, Y = value.y, Z = value.z }; }
    private static UnityRenderColor Color(Color value) { return new UnityRenderColor { R = value.r, G = value.g, B = value.b, A = value.a }; }
  }
}
