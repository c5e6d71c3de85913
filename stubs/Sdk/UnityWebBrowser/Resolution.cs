// Stands in for VoltstroStudios UnityWebBrowser (UWB, the embedded CEF browser; no registry serves it):
// the browser's pixel size.
namespace VoltstroStudios.UnityWebBrowser.Shared
{
    public struct Resolution
    {
        public uint Width;
        public uint Height;

        public Resolution(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        public override string ToString() => Width + "x" + Height;
    }
}
