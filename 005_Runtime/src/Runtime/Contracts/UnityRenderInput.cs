/*
 * Reads polymorphic render input from JSON by choosing a concrete subclass from the "kind" field
 * and then filling that object with the serializer. The focus and gamepad input shapes are
 * declared here, and the pointer and keyboard inputs go through the same switch. The converter
 * only reads: CanWrite returns false, so Json.NET serializes these objects normally when writing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarivia.UnityContracts.V1;

namespace Brarivia.UnityContracts.V1
{
    public sealed class UnityRenderFocusInput : UnityRenderInput
    {
        [JsonProperty(PropertyName = "focused")]
        public bool Focused { get; set; }
    }

    public sealed class UnityRenderGamepadInput : UnityRenderInput
    {
        [JsonProperty(PropertyName = "index")]
        public long Index { get; set; }
        [JsonProperty(PropertyName = "connected")]
        public bool Connected { get; set; }
        [JsonProperty(PropertyName = "axes")]
        public List<double> Axes { get; set; }
        [JsonProperty(PropertyName = "buttons")]
        public List<double> Buttons { get; set; }
    }

    public sealed class UnityRenderInputConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the exact base type matches, so requests for a concrete subclass type do not go
            // through this discriminator switch.
            return objectType == typeof(UnityRenderInput);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var item = JObject.Load(reader);
            // A missing "kind" casts to null, reaches the default case and throws with an empty
            // discriminator in the message.
            var kind = (string)item["kind"];
            UnityRenderInput value;
            switch (kind)
            {
                case "pointer": value = new UnityRenderPointerInput(); break;
                case "keyboard": value = new UnityRenderKeyboardInput(); break;
                case "focus": value = new UnityRenderFocusInput(); break;
                case "gamepad": value = new UnityRenderGamepadInput(); break;
                default: throw new JsonSerializationException("Unknown UnityRenderInput discriminator: " + kind);
            }
            // JObject.Load has already consumed the incoming reader, so a fresh reader over the
            // loaded object feeds Populate.
            serializer.Populate(item.CreateReader(), value);
            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
