using System;
using System.Runtime.InteropServices;

namespace Brarivia.RendererBridge.Transport
{
  public sealed class WebGLPageTransport : IRenderPageTransport
  {
#if UNITY_WEBGL && !UNITY_EDITOR
    [DllImport("__Internal")] private static extern int BrariviaRenderer_IsEnabled();
    [DllImport("__Internal")] private static extern void BrariviaRenderer_Send(string json);
    [DllImport("__Internal")] private static extern string BrariviaRenderer_Describe();
    [DllImport("__Internal")] private static extern string BrariviaRenderer_Diagnostics();
    [DllImport("__Internal")] private static extern void BrariviaRenderer_ForceBaseline(string reason);
    [DllImport("__Internal")] private static extern void BrariviaRenderer_InputReceipt(double sequence);
    [DllImport("__Internal")] private static extern void BrariviaRenderer_InputFailure(string message);
#else
    private static int BrariviaRenderer_IsEnabled() { return 0; }
    private static void BrariviaRenderer_Send(string json) { }
    private static string BrariviaRenderer_Describe() { return "{\"available\":false,\"reason\":\"webgl-player-only\"}"; }
    private static string BrariviaRenderer_Diagnostics() { return "{\"state\":\"disabled\"}"; }
    private static void BrariviaRenderer_ForceBaseline(string reason) { }
    private static void BrariviaRenderer_InputReceipt(double sequence) { }
    private static void BrariviaRenderer_InputFailure(string message) { }
#endif
    public bool IsAvailable { get { return BrariviaRenderer_IsEnabled() != 0; } }
    public event Action<string> MessageReceived;
    public void Send(string json) { BrariviaRenderer_Send(json); }
    public string Describe() { return BrariviaRenderer_Describe(); }
    public string Diagnostics() { return BrariviaRenderer_Diagnostics(); }
    public void ForceBaseline(string reason) { BrariviaRenderer_ForceBaseline(reason ?? "csharp-request"); }
    public void ReportInputReceipt(long sequence) { BrariviaRenderer_InputReceipt((double)sequence); }
    public void ReportInputFailure(string message) { BrariviaRenderer_InputFailure(message ?? "Unity input failed"); }
    public void Receive(string json) { MessageReceived?.Invoke(json); }
    public void Dispose() { MessageReceived = null; }
  }
}
