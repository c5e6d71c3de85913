/*
 * Defines the request and reply bodies for a viewport resize, using camelCase JSON names.
 */
using Newtonsoft.Json;
using Brarivia.UnityContracts.V1;

namespace Brarivia.UnityContracts.V1
{
    public class UnityRenderViewportResizeRequest
    {

        /// <summary>
        /// Width and Height are whole numbers, and DevicePixelRatio is a separate scale factor.
        /// </summary>
        [JsonProperty(PropertyName = "sessionId")]
        public string SessionId { get; set; }

        [JsonProperty(PropertyName = "width")]
        public long Width { get; set; }

        [JsonProperty(PropertyName = "height")]
        public long Height { get; set; }

        [JsonProperty(PropertyName = "devicePixelRatio")]
        public double DevicePixelRatio { get; set; }
    }

    public class UnityRenderViewportResizeResponse
    {

        /// <summary>
        /// Accepted and State come back together, so a reply can refuse the resize and still report
        /// a state string.
        /// </summary>
        [JsonProperty(PropertyName = "accepted")]
        public bool Accepted { get; set; }

        [JsonProperty(PropertyName = "state")]
        public string State { get; set; }
    }
}
