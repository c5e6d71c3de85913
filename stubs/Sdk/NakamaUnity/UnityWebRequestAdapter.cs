// Stands in for nakama-unity's UnityWebRequestAdapter (the Unity add-on of the Nakama client, served by no registry):
// the HTTP adapter Unity games hand to Nakama's Client. It hands each request on to the NakamaClient package's own
// HttpRequestAdapter.
namespace Nakama
{
    public static class UnityWebRequestAdapter
    {
        private static IHttpAdapter s_Instance;

        public static IHttpAdapter Instance => s_Instance ??= HttpRequestAdapter.WithGzip();
    }
}
