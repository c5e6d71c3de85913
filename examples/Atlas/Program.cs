// The atlas example: does the caller's part for the atlas manifest library (014's Telsalin.Atlas). It reads a
// manifest (AtlasManifestYaml.Deserialize), prints what AtlasManifestValidation.Validate answers and each region with
// its y in the canonical top-left frame (AtlasInterchangeAdapter.ToCanonicalY) as YAML comments, then writes the
// manifest back (AtlasManifestYaml.Serialize) to standard output. A file that can't be read or parsed: why, exit 1.
using System;
using System.IO;
using Telsalin.Atlas;

namespace TankOff.Examples
{
    public static class AtlasExample
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Atlas <manifest.yaml>");
                return 2;
            }
            AtlasManifest manifest;
            try { manifest = AtlasManifestYaml.Deserialize(File.ReadAllText(args[0])); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("cannot read " + args[0] + ": " + ex.Message);
                return 1;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Console.Error.WriteLine("cannot parse " + args[0] + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("# validation: " + (AtlasManifestValidation.Validate(manifest) ?? "valid"));
            foreach (AtlasRegion r in manifest.regions)
                Console.WriteLine("# region " + r.id + ": x " + r.rect.x + ", y " + AtlasInterchangeAdapter.ToCanonicalY(r.rect, manifest.source.height)
                    + " from the top (" + r.rect.y + " from the bottom), " + r.rect.width + "x" + r.rect.height + ", " + r.usage);
            Console.Write(AtlasManifestYaml.Serialize(manifest));
            return 0;
        }
    }
}
