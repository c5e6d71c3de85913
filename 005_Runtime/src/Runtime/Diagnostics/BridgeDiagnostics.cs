/*
 * Holds the bridge's status strings and counters as public fields, which Json.NET serializes by
 * default, and ToJson writes them all as one compact JSON object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarivia.RendererBridge
{
    [Serializable]
    public sealed class BridgeDiagnostics
    {
        /// <summary>
        /// Starts as "disabled", which is one of the states the bootstrap treats as not ready to
        /// send scenes.
        /// </summary>
        public string State = "disabled";
        public string ContractVersion = "1.0.0";
        public string PackageVersion = "1.0.0";
        public int QueueDepth;
        public int QueueRejected;
        /// <summary>
        /// -1 means that no baseline or sequence has been recorded yet.
        /// </summary>
        public long LastBaselineId = -1;
        public long LastSequence = -1;
        public int EntityCount;
        public int MeshCount;
        public int MaterialCount;
        public int TextureCount;
        public int LightCount;
        public long AssetOfferedBytes;
        public long AssetUploadedBytes;
        public long AssetCacheHits;
        /// <summary>
        /// Readonly only stops the dictionary from being replaced; its entries stay mutable and
        /// serialize as JSON objects.
        /// </summary>
        public readonly Dictionary<string, int> UnsupportedComponents = new Dictionary<string, int>();
        public readonly Dictionary<string, List<string>> UnsupportedExamples = new Dictionary<string, List<string>>();
        public string FallbackReason;
        public string LastError;

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
