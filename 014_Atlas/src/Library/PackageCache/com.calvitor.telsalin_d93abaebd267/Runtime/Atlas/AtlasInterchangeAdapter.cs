namespace Telsalin.Atlas
{
    /// <summary>
    /// Maps between the project's Unity bottom-left rectangles and YAML's canonical
    /// top-left interchange.
    /// </summary>
    public static class AtlasInterchangeAdapter
    {
        public static int ToCanonicalY(AtlasPixelRect unityRect, int sourceHeight)
        {
            return sourceHeight - unityRect.y - unityRect.height;
        }

        public static int FromCanonicalY(int canonicalY, int regionHeight, int sourceHeight)
        {
            return sourceHeight - canonicalY - regionHeight;
        }
    }
}
