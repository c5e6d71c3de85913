/*
 * Computes incremental scene updates by comparing each entity's compact JSON serialization with
 * the one stored for the previous snapshot. Diff emits an upsert for each new or changed entity, a
 * remove for each vanished id and a camera change when the active camera differs, and then stores
 * the current state. Reset seeds that state from a baseline, so it belongs right after a baseline
 * is sent. SceneSnapshot and BridgeAssetPayload are plain data carriers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarivia.UnityContracts.V1;

namespace Brarivia.RendererBridge.Scene
{
  public sealed class SceneDiffer
  {
    private readonly Dictionary<string,string> _previous = new Dictionary<string,string>();
    private string _activeCameraId;
    /// <summary>
    /// Pre-incremented, so the first diff gets id 1. Reset does not clear it.
    /// </summary>
    private long _diffId;
    public UnityRenderSnapshotDiffRequest Diff(SceneSnapshot current, long baselineId)
    {
      var deltas = new List<UnityRenderDelta>(); var currentIds=new HashSet<string>();
      // Ordinal ordering by id makes the upsert order deterministic from one run to the next.
      foreach (var entity in current.Entities.OrderBy(value=>value.EntityId, StringComparer.Ordinal))
      {
        currentIds.Add(entity.EntityId);
        var json=JsonConvert.SerializeObject(entity, Formatting.None);
        // Any change in serialized output counts as a change. An id repeated within one snapshot
        // is compared against its own earlier occurrence.
        if(!_previous.TryGetValue(entity.EntityId,out var old)||old!=json) deltas.Add(new UnityRenderUpsertEntityDelta { Kind="upsertEntity", Entity=entity });
        _previous[entity.EntityId]=json;
      }
      // The ids are copied to an array first so that removing them does not modify the dictionary
      // while it is being enumerated.
      foreach(var id in _previous.Keys.Where(id=>!currentIds.Contains(id)).ToArray()) { deltas.Add(new UnityRenderRemoveEntityDelta { Kind="removeEntity", EntityId=id }); _previous.Remove(id); }
      // A camera change from "a" to null emits a delta whose EntityId is null.
      if(current.ActiveCameraId!=_activeCameraId) deltas.Add(new UnityRenderSetActiveCameraDelta { Kind="setActiveCamera", EntityId=current.ActiveCameraId });
      _activeCameraId=current.ActiveCameraId;
      // Deltas may be empty, and RenderClient.SendDiff sends nothing in that case.
      return new UnityRenderSnapshotDiffRequest { BaselineId=baselineId, DiffId=++_diffId, Sequence=current.Sequence, Deltas=deltas };
    }
    public void Reset(SceneSnapshot baseline) { _previous.Clear(); foreach(var entity in baseline.Entities) _previous[entity.EntityId]=JsonConvert.SerializeObject(entity, Formatting.None); _activeCameraId=baseline.ActiveCameraId; }
  }
  public sealed class BridgeAssetPayload { public byte[] Bytes; public string Kind; public string ContentType; }
  public sealed class SceneSnapshot {
    public long Id; public long Sequence; public string ActiveCameraId;
    public readonly List<UnityRenderEntity> Entities=new List<UnityRenderEntity>();
    public readonly List<UnityRenderUnsupportedComponent> UnsupportedComponents=new List<UnityRenderUnsupportedComponent>(); public readonly Dictionary<string,BridgeAssetPayload> Assets=new Dictionary<string,BridgeAssetPayload>(); }
}
