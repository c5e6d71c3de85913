// The start: the maps' scenery scripts — a lake with an under-water tunnel, walls at the arena's ends that turn a tank
// back, the valentine heart in the sky, the debris pool, the HD sky switch.
using UnityEngine;
using Zalritor;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void World(GameObject managers)
        {
            managers.AddComponent<SkyMaster>().toggleKeyHD = KeyCode.H;
            Obj<DebriManager>("DebriManager").skidChunkPrefab = Prefabs.SkidChunk;
            var lake = Obj<BoxCollider>("Lake", null, new Vector3(250, 0, 0));   // its surface 2 m over the ground
            (lake.isTrigger, lake.size) = (true, new Vector3(80, 6, 80));
            lake.gameObject.AddComponent<Lake>().waterSurfaceTF = Obj("Surface", lake.transform, new Vector3(0, 2, 0)).transform;
            var tunnel = Obj<BoxCollider>("UnderwaterTunnel", lake.transform);
            (tunnel.isTrigger, tunnel.size) = (true, new Vector3(10, 6, 80));
            tunnel.gameObject.AddComponent<UnderwaterTunnelZone>();
            foreach (float z in new[] { -450f, 450f })
            {
                var wall = Obj<BoxCollider>("WallReverse", null, new Vector3(0, 5, z));
                (wall.isTrigger, wall.size) = (true, new Vector3(1000, 10, 4));
                wall.gameObject.AddComponent<WallReverse>().pointAt = Obj("PointAt", wall.transform, new Vector3(0, -4, -z)).transform;   // the middle
            }
            var heart = Obj<SphereCollider>("Heart", null, new Vector3(0, 30, 0));
            heart.radius = 3;
            heart.gameObject.AddComponent<Heart>().detonator = Prefabs.Explosion;
        }
    }
}
