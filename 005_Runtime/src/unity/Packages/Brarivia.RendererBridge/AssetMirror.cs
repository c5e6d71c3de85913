/*
 * Tracks which asset hashes the current render session has already received and streams the rest
 * through the client's asset channel, counting cache hits and bytes in the client's diagnostics.
 */
using System;
using System.Collections.Generic;
using Brarivia.RendererBridge.Scene;
using Brarivia.RendererBridge.Transport;
using Brarivia.UnityContracts.V1;

namespace Brarivia.RendererBridge.Assets
{
  // Mirrors the snapshot's assets to the page: each asset new to the session is offered, sent in chunks under the
  // packet limit and closed; an asset the session already holds is a cache hit and is not sent again.
  public sealed class AssetMirror
  {
    public const int ChunkBytes = 128 * 1024;
    private readonly RenderClient _client;
    /// <summary>
    /// Hashes sent in the current session, compared ordinally; the set is emptied whenever the
    /// session id changes.
    /// </summary>
    private readonly HashSet<string> _mirrored = new HashSet<string>(StringComparer.Ordinal);
    private string _sessionId;
    public AssetMirror(RenderClient client) { _client = client ?? throw new ArgumentNullException(nameof(client)); }
    public void OfferAssets(IDictionary<string, BridgeAssetPayload> assets)
    {
      // A new or restarted session holds nothing yet, so the cache is reset and every asset is
      // sent again.
      if (_client.SessionId != _sessionId) { _mirrored.Clear(); _sessionId = _client.SessionId; }
      var diagnostics = _client.Diagnostics;
      foreach (var asset in assets)
      {
        if (_mirrored.Contains(asset.Key)) { diagnostics.AssetCacheHits++; continue; }
        var bytes = asset.Value.Bytes;
        // Ceiling division with a floor of one: 300,000 bytes gives 3 chunks, and an empty asset
        // still sends one empty chunk.
        var totalChunks = Math.Max(1, (bytes.Length + ChunkBytes - 1) / ChunkBytes);
        _client.SendAsset("unity.render.asset.offer", new UnityRenderAssetOfferRequest { SessionId = _sessionId, AssetHash = asset.Key, AssetKind = asset.Value.Kind, ByteLength = bytes.Length, ContentType = asset.Value.ContentType, TotalChunks = totalChunks });
        diagnostics.AssetOfferedBytes += bytes.Length;
        for (var chunk = 0; chunk < totalChunks; chunk++)
        {
          // Every chunk but the last is 131072 bytes; for 300,000 bytes the third starts at 262144
          // and carries 37856 bytes.
          var offset = chunk * ChunkBytes; var length = Math.Min(ChunkBytes, bytes.Length - offset);
          _client.SendAsset("unity.render.asset.chunk", new UnityRenderAssetChunkRequest { SessionId = _sessionId, AssetHash = asset.Key, ChunkIndex = chunk, TotalChunks = totalChunks, PayloadBase64 = Convert.ToBase64String(bytes, offset, length) });
          diagnostics.AssetUploadedBytes += length;
        }
        _client.SendAsset("unity.render.asset.end", new UnityRenderAssetEndRequest { SessionId = _sessionId, AssetHash = asset.Key, ByteLength = bytes.Length, TotalChunks = totalChunks });
        // Recorded only after the end message, so a send that throws leaves the hash unrecorded
        // and the asset is offered again next time.
        _mirrored.Add(asset.Key);
      }
    }
  }
}
