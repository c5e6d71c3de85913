using System;

namespace Brarivia.RendererBridge.Transport
{
  // The page side of the renderer bridge as RenderClient sees it: JSON-RPC text out, page messages in.
  public interface IRenderPageTransport : IDisposable
  {
    bool IsAvailable { get; }
    event Action<string> MessageReceived;
    void Send(string json);
    string Describe();
    string Diagnostics();
    void ForceBaseline(string reason);
  }
}
