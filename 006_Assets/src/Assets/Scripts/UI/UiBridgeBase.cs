using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>
    /// Base of the React UI bridges (lobby, garage, match). A bridge stages its state per
    /// key as raw JSON (<see cref="BeginFrame"/>, <see cref="Stage"/>, <see cref="FlushFrame"/>)
    /// and the flush sends only the keys that changed since the last frame the page got, as a
    /// "json" delta frame on the bridge's <see cref="SessionId"/>. Publishing runs from the
    /// update loop (so <c>enabled = false</c> stops it) and on <see cref="PublishNow"/>.
    ///
    /// Page commands reach the bridge's own <c>HandleCommand(string json)</c> through
    /// <see cref="WebGLPageTransport"/>, routed by session.
    /// </summary>
    public abstract class UiBridgeBase : MonoBehaviour
    {
        private const float PublishIntervalSec = 0.1f;

        private readonly Dictionary<string, string> _staged = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _published = new Dictionary<string, string>(StringComparer.Ordinal);
        private WebGLPageTransport _transport;
        private float _nextPublishAt;

        protected abstract string SessionId { get; }

        /// <summary>The page transport frames go to; setting it registers the bridge for its session's commands.</summary>
        protected WebGLPageTransport Transport
        {
            get { return _transport; }
            set
            {
                if (ReferenceEquals(_transport, value)) return;
                if (!ReferenceEquals(_transport, null)) _transport.Unregister(this);
                _transport = value;
                _published.Clear();
                if (value != null) value.Register(SessionId, this);
            }
        }

        protected virtual void Awake()
        {
            _nextPublishAt = 0f;
        }

        protected abstract void PublishFrame();

        /// <summary>Runs before each periodic publish (timers, polling).</summary>
        protected virtual void BeforePublishTick()
        {
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextPublishAt) return;
            _nextPublishAt = Time.unscaledTime + PublishIntervalSec;
            BeforePublishTick();
            PublishFrame();
        }

        /// <summary>Publishes the current state right away.</summary>
        public void PublishNow()
        {
            PublishFrame();
        }

        protected void BeginFrame()
        {
            _staged.Clear();
        }

        /// <summary>Stages one key; <paramref name="rawJson"/> is a JSON value (use <see cref="EscapeJson"/> for strings). Last write wins.</summary>
        protected void Stage(string key, string rawJson)
        {
            if (string.IsNullOrEmpty(key)) return;
            _staged[key] = string.IsNullOrEmpty(rawJson) ? "null" : rawJson;
        }

        /// <summary>Sends the keys whose value changed, and null for keys no longer staged.</summary>
        protected void FlushFrame()
        {
            if (Transport == null) return;
            var delta = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in _staged)
            {
                if (_published.TryGetValue(kv.Key, out string last) && last == kv.Value) continue;
                AppendMember(delta, kv.Key, kv.Value);
            }
            var gone = new List<string>();
            foreach (string key in _published.Keys)
            {
                if (!_staged.ContainsKey(key)) gone.Add(key);
            }
            foreach (string key in gone)
            {
                AppendMember(delta, key, "null");
                _published.Remove(key);
            }
            if (delta.Length == 0) return;
            foreach (KeyValuePair<string, string> kv in _staged) _published[kv.Key] = kv.Value;

            Transport.SendFrame("{\"method\":\"unity.ui.frame\",\"params\":{\"session\":" + EscapeJson(SessionId)
                + ",\"type\":\"json\",\"delta\":{" + delta + "}}}");
        }

        /// <summary>Forgets what the page has, so the next flush sends every key.</summary>
        protected void InvalidatePublishedState()
        {
            _published.Clear();
        }

        internal void ResendAll()
        {
            InvalidatePublishedState();
            _nextPublishAt = 0f;
        }

        /// <summary>Hands a page message to the subclass's HandleCommand(string).</summary>
        internal void Deliver(string json)
        {
            MethodInfo handler = GetType().GetMethod("HandleCommand",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (handler == null)
            {
                Debug.LogWarning("[UiBridgeBase] " + GetType().Name + " takes no commands.");
                return;
            }
            handler.Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object[] { json }, null);
        }

        /// <summary>A quoted JSON string literal ("" for null).</summary>
        public static string EscapeJson(string value)
        {
            if (value == null) return "\"\"";
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static void AppendMember(StringBuilder sb, string key, string rawJson)
        {
            if (sb.Length > 0) sb.Append(',');
            sb.Append(EscapeJson(key)).Append(':').Append(rawJson);
        }
    }
}
