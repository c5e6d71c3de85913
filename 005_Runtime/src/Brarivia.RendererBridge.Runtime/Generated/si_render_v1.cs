/*
 * Defines the JSON message contract for a render session: request and response classes for
 * capability discovery, session create and close, scene baselines and diffs, chunked asset upload,
 * input events, stats and errors. Shared value classes (vectors, quaternions, colors, transforms,
 * materials, meshes, entities) nest inside those messages. Every property maps to a fixed JSON key
 * through JsonProperty, so C# member names can change without changing the wire format. Camera,
 * light and delta are abstract, carry a "kind" string, and are read by converters here that pick
 * the concrete subclass from that string. Writing falls back to Newtonsoft's default serialization
 * of the runtime object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Brarivia.UnityContracts.V1
{
    /// <summary>
    /// One slice of an asset upload. Nothing here checks that ChunkIndex is below TotalChunks or
    /// that the indexes are non-negative, so those rules belong to the code that consumes the
    /// request.
    /// </summary>
    public class UnityRenderAssetChunkRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("assetHash")]
        public string AssetHash { get; set; }

        [JsonProperty("chunkIndex")]
        public long ChunkIndex { get; set; }

        [JsonProperty("totalChunks")]
        public long TotalChunks { get; set; }

        /// <summary>
        /// The chunk's content is held as text; any conversion to bytes happens outside this class.
        /// </summary>
        [JsonProperty("payloadBase64")]
        public string PayloadBase64 { get; set; }
    }

    /// <summary>
    /// Same accepted/state JSON shape as UnityRenderAck and several responses below. They are
    /// separate types with no common base, so a field added to one does not appear in the others.
    /// </summary>
    public class UnityRenderAssetChunkResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// ByteLength and TotalChunks repeat values that the offer request also carries, so a receiver
    /// can compare them against what actually arrived.
    /// </summary>
    public class UnityRenderAssetEndRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("assetHash")]
        public string AssetHash { get; set; }

        [JsonProperty("byteLength")]
        public long ByteLength { get; set; }

        [JsonProperty("totalChunks")]
        public long TotalChunks { get; set; }
    }

    public class UnityRenderAssetEndResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// The chunk and end requests reuse sessionId, assetHash and totalChunks with the same JSON
    /// names and long types as this offer.
    /// </summary>
    public class UnityRenderAssetOfferRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("assetHash")]
        public string AssetHash { get; set; }

        [JsonProperty("assetKind")]
        public string AssetKind { get; set; }

        [JsonProperty("byteLength")]
        public long ByteLength { get; set; }

        [JsonProperty("contentType")]
        public string ContentType { get; set; }

        [JsonProperty("totalChunks")]
        public long TotalChunks { get; set; }
    }

    /// <summary>
    /// Unlike the accepted/state replies, this one carries CacheHit and NextChunkIndex. A body
    /// without those keys leaves them at false and 0, which cannot be told apart from an explicit
    /// false or 0.
    /// </summary>
    public class UnityRenderAssetOfferResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("cacheHit")]
        public bool CacheHit { get; set; }

        [JsonProperty("nextChunkIndex")]
        public long NextChunkIndex { get; set; }
    }

    /// <summary>
    /// Has no properties, so it serializes to {}. Under Newtonsoft's default MissingMemberHandling,
    /// any incoming JSON object deserializes into it with its keys ignored.
    /// </summary>
    public class UnityRenderDescribeRequest
    {
    }

    /// <summary>
    /// The list properties have no null-handling override. A missing key leaves them null rather
    /// than empty, so check them before iterating.
    /// </summary>
    public class UnityRenderDescribeResponse
    {
        [JsonProperty("contractVersion")]
        public string ContractVersion { get; set; }

        [JsonProperty("methods")]
        public List<string> Methods { get; set; }

        [JsonProperty("supportedFeatures")]
        public List<string> SupportedFeatures { get; set; }

        [JsonProperty("deferredFeatures")]
        public List<string> DeferredFeatures { get; set; }

        /// <summary>
        /// These caps are plain longs with no validation here. A response without these keys yields
        /// 0 for each.
        /// </summary>
        [JsonProperty("maxEntities")]
        public long MaxEntities { get; set; }

        [JsonProperty("maxDeltas")]
        public long MaxDeltas { get; set; }

        [JsonProperty("maxAssetBytes")]
        public long MaxAssetBytes { get; set; }

        [JsonProperty("fallbackRules")]
        public List<string> FallbackRules { get; set; }
    }

    public class UnityRenderErrorRequest
    {
        /// <summary>
        /// NullValueHandling.Include makes a null id appear as "sessionId": null instead of being
        /// dropped when the serializer's settings ignore nulls. On read, a JSON null assigns null.
        /// </summary>
        [JsonProperty("sessionId", NullValueHandling = NullValueHandling.Include)]
        public string SessionId { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Recoverable and FallbackTriggered are independent flags; nothing in this class ties one
        /// to the other.
        /// </summary>
        [JsonProperty("recoverable")]
        public bool Recoverable { get; set; }

        [JsonProperty("fallbackTriggered")]
        public bool FallbackTriggered { get; set; }
    }

    public class UnityRenderErrorResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// Sequence and TimestampMs are carried as sent, with no ordering check here.
    /// </summary>
    public class UnityRenderInputEventRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("sequence")]
        public long Sequence { get; set; }

        /// <summary>
        /// A double, so fractional milliseconds such as 16.67 survive the round trip.
        /// </summary>
        [JsonProperty("timestampMs")]
        public double TimestampMs { get; set; }

        /// <summary>
        /// Event is typed as the abstract UnityRenderInput, so reading it depends on the converter
        /// named in that type's JsonConverter attribute.
        /// </summary>
        [JsonProperty("event")]
        public UnityRenderInput Event { get; set; }
    }

    public class UnityRenderInputEventResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    public class UnityRenderSessionCloseRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }
    }

    public class UnityRenderSessionCloseResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// The response carries its own SessionId and SupportedFeatures. Nothing in these classes
    /// requires the returned id to equal the requested one.
    /// </summary>
    public class UnityRenderSessionCreateRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("contractVersion")]
        public string ContractVersion { get; set; }

        [JsonProperty("quality")]
        public string Quality { get; set; }

        [JsonProperty("requiredFeatures")]
        public List<string> RequiredFeatures { get; set; }
    }

    public class UnityRenderSessionCreateResponse
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("supportedFeatures")]
        public List<string> SupportedFeatures { get; set; }
    }

    /// <summary>
    /// Diff requests carry a BaselineId of the same long type as SnapshotId. Nothing in these
    /// classes links or checks the two.
    /// </summary>
    public class UnityRenderSnapshotBaselineRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("snapshotId")]
        public long SnapshotId { get; set; }

        [JsonProperty("sequence")]
        public long Sequence { get; set; }

        /// <summary>
        /// Written as an explicit null when no camera id is set, even if the serializer ignores
        /// nulls elsewhere.
        /// </summary>
        [JsonProperty("activeCameraId", NullValueHandling = NullValueHandling.Include)]
        public string ActiveCameraId { get; set; }

        [JsonProperty("entities")]
        public List<UnityRenderEntity> Entities { get; set; }

        /// <summary>
        /// Same explicit-null rule: a baseline with no unsupported components can send null here
        /// instead of omitting the key.
        /// </summary>
        [JsonProperty("unsupportedComponents", NullValueHandling = NullValueHandling.Include)]
        public List<UnityRenderUnsupportedComponent> UnsupportedComponents { get; set; }
    }

    public class UnityRenderSnapshotBaselineResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// Deltas keeps the array order from the JSON. Each element goes through
    /// UnityRenderDeltaConverter, so one element with an unknown or missing kind makes the whole
    /// request fail with a JsonSerializationException.
    /// </summary>
    public class UnityRenderSnapshotDiffRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("baselineId")]
        public long BaselineId { get; set; }

        [JsonProperty("diffId")]
        public long DiffId { get; set; }

        [JsonProperty("sequence")]
        public long Sequence { get; set; }

        [JsonProperty("deltas")]
        public List<UnityRenderDelta> Deltas { get; set; }
    }

    public class UnityRenderSnapshotDiffResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// GpuTimeMs and InputLatencyMs are nullable and always keep their key, so an absent
    /// measurement shows as null rather than 0. Every other number here falls back to 0 when its
    /// key is missing.
    /// </summary>
    public class UnityRenderStatsRequest
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("frameTimestampMs")]
        public double FrameTimestampMs { get; set; }

        [JsonProperty("framesPerSecond")]
        public double FramesPerSecond { get; set; }

        [JsonProperty("gpuTimeMs", NullValueHandling = NullValueHandling.Include)]
        public double? GpuTimeMs { get; set; }

        [JsonProperty("inputLatencyMs", NullValueHandling = NullValueHandling.Include)]
        public double? InputLatencyMs { get; set; }

        [JsonProperty("queueDepth")]
        public long QueueDepth { get; set; }

        [JsonProperty("entityCount")]
        public long EntityCount { get; set; }

        [JsonProperty("meshCount")]
        public long MeshCount { get; set; }

        [JsonProperty("materialCount")]
        public long MaterialCount { get; set; }

        [JsonProperty("textureCount")]
        public long TextureCount { get; set; }

        [JsonProperty("lightCount")]
        public long LightCount { get; set; }

        [JsonProperty("deviceLossCount")]
        public long DeviceLossCount { get; set; }
    }

    public class UnityRenderStatsResponse
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    public class UnityRenderVector2
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }
    }

    /// <summary>
    /// A missing component reads as 0. An empty object gives (0,0,0), which for Transform.Scale
    /// means zero scale, not (1,1,1).
    /// </summary>
    public class UnityRenderVector3
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }

    /// <summary>
    /// Four doubles with no normalization. An empty object reads as (0,0,0,0), not the identity
    /// rotation (0,0,0,1).
    /// </summary>
    public class UnityRenderQuaternion
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        [JsonProperty("w")]
        public double W { get; set; }
    }

    /// <summary>
    /// Channels are doubles with no clamping in this class. An empty object yields 0,0,0,0, that
    /// is, black with zero alpha.
    /// </summary>
    public class UnityRenderColor
    {
        [JsonProperty("r")]
        public double R { get; set; }

        [JsonProperty("g")]
        public double G { get; set; }

        [JsonProperty("b")]
        public double B { get; set; }

        [JsonProperty("a")]
        public double A { get; set; }
    }

    /// <summary>
    /// Count and Examples are independent. Nothing here requires Examples to hold Count entries, so
    /// Count 12 with three examples is accepted.
    /// </summary>
    public class UnityRenderUnsupportedComponent
    {
        [JsonProperty("component")]
        public string Component { get; set; }

        [JsonProperty("count")]
        public long Count { get; set; }

        [JsonProperty("examples")]
        public List<string> Examples { get; set; }
    }

    public class UnityRenderTransform
    {
        [JsonProperty("position")]
        public UnityRenderVector3 Position { get; set; }

        [JsonProperty("rotation")]
        public UnityRenderQuaternion Rotation { get; set; }

        [JsonProperty("scale")]
        public UnityRenderVector3 Scale { get; set; }

        /// <summary>
        /// An explicit null parent is written as "parentId": null rather than being omitted.
        /// </summary>
        [JsonProperty("parentId", NullValueHandling = NullValueHandling.Include)]
        public string ParentId { get; set; }
    }

    /// <summary>
    /// Metallic and Roughness are unbounded doubles here. The two texture hashes keep their keys as
    /// explicit nulls when unset.
    /// </summary>
    public class UnityRenderMaterial
    {
        [JsonProperty("materialId")]
        public string MaterialId { get; set; }

        [JsonProperty("baseColor")]
        public UnityRenderColor BaseColor { get; set; }

        [JsonProperty("metallic")]
        public double Metallic { get; set; }

        [JsonProperty("roughness")]
        public double Roughness { get; set; }

        [JsonProperty("emissiveColor")]
        public UnityRenderColor EmissiveColor { get; set; }

        [JsonProperty("baseTextureHash", NullValueHandling = NullValueHandling.Include)]
        public string BaseTextureHash { get; set; }

        [JsonProperty("normalTextureHash", NullValueHandling = NullValueHandling.Include)]
        public string NormalTextureHash { get; set; }

        [JsonProperty("doubleSided")]
        public bool DoubleSided { get; set; }
    }

    /// <summary>
    /// AssetHash uses the same JSON name as the asset offer, chunk and end messages. MaterialIds
    /// holds ids, while UnityRenderEntity.Materials holds full material objects, and no code here
    /// keeps the two in step.
    /// </summary>
    public class UnityRenderMesh
    {
        [JsonProperty("assetHash")]
        public string AssetHash { get; set; }

        [JsonProperty("materialIds")]
        public List<string> MaterialIds { get; set; }
    }

    /// <summary>
    /// Mesh, Materials, Camera and Light are optional parts that keep their keys as explicit nulls.
    /// Camera and Light are abstract, so non-null values for them go through the kind-based
    /// converters below.
    /// </summary>
    public class UnityRenderEntity
    {
        [JsonProperty("entityId")]
        public string EntityId { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Include)]
        public string Name { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("transform")]
        public UnityRenderTransform Transform { get; set; }

        [JsonProperty("mesh", NullValueHandling = NullValueHandling.Include)]
        public UnityRenderMesh Mesh { get; set; }

        [JsonProperty("materials", NullValueHandling = NullValueHandling.Include)]
        public List<UnityRenderMaterial> Materials { get; set; }

        [JsonProperty("camera", NullValueHandling = NullValueHandling.Include)]
        public UnityRenderCamera Camera { get; set; }

        [JsonProperty("light", NullValueHandling = NullValueHandling.Include)]
        public UnityRenderLight Light { get; set; }
    }

    /// <summary>
    /// Generic accepted/state reply with the same JSON shape as the specific response types. None
    /// of those types derives from it.
    /// </summary>
    public class UnityRenderAck
    {
        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// A missing key leaves a modifier false, so {} means no modifier held.
    /// </summary>
    public class UnityRenderInputModifiers
    {
        [JsonProperty("alt")]
        public bool Alt { get; set; }

        [JsonProperty("control")]
        public bool Control { get; set; }

        [JsonProperty("meta")]
        public bool Meta { get; set; }

        [JsonProperty("shift")]
        public bool Shift { get; set; }
    }

    /// <summary>
    /// Abstract, so Newtonsoft cannot create it directly; the attribute routes reads to
    /// UnityRenderCameraConverter. Kind is both the discriminator the converter inspects and an
    /// ordinary property that Populate fills afterwards.
    /// </summary>
    [JsonConverter(typeof(UnityRenderCameraConverter))]
    public abstract class UnityRenderCamera
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }
    }

    public sealed class UnityRenderPerspectiveCamera : UnityRenderCamera
    {
        [JsonProperty("verticalFovDegrees")]
        public double VerticalFovDegrees { get; set; }

        [JsonProperty("nearClip")]
        public double NearClip { get; set; }

        [JsonProperty("farClip")]
        public double FarClip { get; set; }
    }

    public sealed class UnityRenderOrthographicCamera : UnityRenderCamera
    {
        [JsonProperty("size")]
        public double Size { get; set; }

        [JsonProperty("nearClip")]
        public double NearClip { get; set; }

        [JsonProperty("farClip")]
        public double FarClip { get; set; }
    }

    public sealed class UnityRenderCameraConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Newtonsoft skips this converter when writing and serializes the
        /// runtime subclass with its own properties. Kind is written exactly as stored and is not
        /// derived from the subclass, so a perspective camera whose Kind was never set goes out
        /// with a null kind, or with no kind key if nulls are ignored.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Exact type comparison, so when this converter is registered in serializer settings it
        /// claims only UnityRenderCamera itself, not its subclasses.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(UnityRenderCamera);

        /// <summary>
        /// Buffers the whole JSON object, so kind can be found wherever it sits among the keys. It
        /// then builds the subclass and fills it from a fresh reader over the buffer, because the
        /// original reader has already moved past the object.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            // The cast yields null when the kind key is absent, which falls through to the default
            // branch.
            string kind = (string)obj["kind"];
            UnityRenderCamera result;
            switch (kind)
            {
                // Matching is case-sensitive, so "Perspective" throws.
                case "perspective": result = new UnityRenderPerspectiveCamera(); break;
                case "orthographic": result = new UnityRenderOrthographicCamera(); break;
                // For a missing kind, the message ends right after the colon, since concatenating
                // null adds nothing.
                default: throw new JsonSerializationException("Unknown UnityRenderCamera discriminator: " + kind);
            }

            // Uses the same serializer, so its settings and any nested converters apply. Every
            // matching key, including kind, is copied onto the new object. Keys that belong to the
            // other subclass, such as size on a perspective camera, are ignored under default
            // settings.
            serializer.Populate(obj.CreateReader(), result);
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Not reached through the serializer because CanWrite is false; a direct call throws.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Same pattern as UnityRenderCamera: abstract base, kind discriminator, and reads routed
    /// through UnityRenderLightConverter.
    /// </summary>
    [JsonConverter(typeof(UnityRenderLightConverter))]
    public abstract class UnityRenderLight
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }
    }

    public sealed class UnityRenderDirectionalLight : UnityRenderLight
    {
        [JsonProperty("color")]
        public UnityRenderColor Color { get; set; }

        [JsonProperty("intensity")]
        public double Intensity { get; set; }

        [JsonProperty("castsShadows")]
        public bool CastsShadows { get; set; }
    }

    public sealed class UnityRenderPointLight : UnityRenderLight
    {
        [JsonProperty("color")]
        public UnityRenderColor Color { get; set; }

        [JsonProperty("intensity")]
        public double Intensity { get; set; }

        [JsonProperty("range")]
        public double Range { get; set; }

        [JsonProperty("castsShadows")]
        public bool CastsShadows { get; set; }
    }

    public sealed class UnityRenderSpotLight : UnityRenderLight
    {
        [JsonProperty("color")]
        public UnityRenderColor Color { get; set; }

        [JsonProperty("intensity")]
        public double Intensity { get; set; }

        [JsonProperty("range")]
        public double Range { get; set; }

        [JsonProperty("innerAngleDegrees")]
        public double InnerAngleDegrees { get; set; }

        [JsonProperty("outerAngleDegrees")]
        public double OuterAngleDegrees { get; set; }

        [JsonProperty("castsShadows")]
        public bool CastsShadows { get; set; }
    }

    /// <summary>
    /// Same buffer, switch and populate steps as UnityRenderCameraConverter, with directional,
    /// point and spot as the accepted kinds.
    /// </summary>
    public sealed class UnityRenderLightConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(UnityRenderLight);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            string kind = (string)obj["kind"];
            UnityRenderLight result;
            switch (kind)
            {
                case "directional": result = new UnityRenderDirectionalLight(); break;
                case "point": result = new UnityRenderPointLight(); break;
                // Example: {"kind":"spot","range":5} becomes a UnityRenderSpotLight with Range 5,
                // both angles 0, Intensity 0 and Color null.
                case "spot": result = new UnityRenderSpotLight(); break;
                default: throw new JsonSerializationException("Unknown UnityRenderLight discriminator: " + kind);
            }

            serializer.Populate(obj.CreateReader(), result);
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Base for scene changes inside a diff; UnityRenderDeltaConverter picks one of three
    /// subclasses by kind.
    /// </summary>
    [JsonConverter(typeof(UnityRenderDeltaConverter))]
    public abstract class UnityRenderDelta
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }
    }

    public sealed class UnityRenderUpsertEntityDelta : UnityRenderDelta
    {
        [JsonProperty("entity")]
        public UnityRenderEntity Entity { get; set; }
    }

    public sealed class UnityRenderRemoveEntityDelta : UnityRenderDelta
    {
        [JsonProperty("entityId")]
        public string EntityId { get; set; }
    }

    /// <summary>
    /// Same shape as UnityRenderRemoveEntityDelta. Only the kind string tells the two apart, so a
    /// wrong kind on the wire turns an active-camera change into a removal, or the reverse.
    /// </summary>
    public sealed class UnityRenderSetActiveCameraDelta : UnityRenderDelta
    {
        [JsonProperty("entityId")]
        public string EntityId { get; set; }
    }

    public sealed class UnityRenderDeltaConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(UnityRenderDelta);

        /// <summary>
        /// Example: {"kind":"removeEntity","entityId":"e1"} yields a UnityRenderRemoveEntityDelta
        /// with EntityId "e1" and Kind "removeEntity". An upsertEntity delta's nested entity goes
        /// through the same serializer, including the camera and light converters.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            string kind = (string)obj["kind"];
            UnityRenderDelta result;
            switch (kind)
            {
                case "upsertEntity": result = new UnityRenderUpsertEntityDelta(); break;
                case "removeEntity": result = new UnityRenderRemoveEntityDelta(); break;
                case "setActiveCamera": result = new UnityRenderSetActiveCameraDelta(); break;
                default: throw new JsonSerializationException("Unknown UnityRenderDelta discriminator: " + kind);
            }

            serializer.Populate(obj.CreateReader(), result);
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Reads go through UnityRenderInputConverter, named in the attribute. The pointer and keyboard
    /// subclasses each declare their own Action and Modifiers rather than sharing them in this
    /// base.
    /// </summary>
    [JsonConverter(typeof(UnityRenderInputConverter))]
    public abstract class UnityRenderInput
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }
    }

    /// <summary>
    /// PointerId and Button are longs, and a missing key reads as 0, so an absent button and button
    /// 0 look the same. Modifiers stays null when its key is missing.
    /// </summary>
    public sealed class UnityRenderPointerInput : UnityRenderInput
    {

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("pointerId")]
        public long PointerId { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("button")]
        public long Button { get; set; }

        [JsonProperty("deltaX")]
        public double DeltaX { get; set; }

        [JsonProperty("deltaY")]
        public double DeltaY { get; set; }

        [JsonProperty("modifiers")]
        public UnityRenderInputModifiers Modifiers { get; set; }
    }

    /// <summary>
    /// Code and Key are separate strings with no relation enforced here. Repeat defaults to false
    /// and Modifiers to null when their keys are absent.
    /// </summary>
    public sealed class UnityRenderKeyboardInput : UnityRenderInput
    {

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("repeat")]
        public bool Repeat { get; set; }

        [JsonProperty("modifiers")]
        public UnityRenderInputModifiers Modifiers { get; set; }
    }
}
