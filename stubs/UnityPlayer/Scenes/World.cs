// The start: the maps' scenery scripts — a lake with an under-water tunnel, walls at the arena's ends that turn a tank
// back, the valentine heart in the sky, the debris pool, the HD sky switch, a tower whose lights show by distance and
// the objects shown by game state, sponsor and publisher.
using System.Collections.Generic;
using System.Reflection;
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
            var tower = Obj<DisableDist>("Tower", null, new Vector3(-400, 0, 0));   // its lights on within 300 m of the camera
            (tower.objs, tower.MaxDist) = (new[] { Obj("Lights", tower.transform, new Vector3(0, 40, 0)) }, 300);
            Exclusive<GameStateExclusiveObj>("BattleOnly", "includeStates", new List<GameState> { GameState.Battle });
            foreach (Sponsor sponsor in new[] { Sponsor.CrazyGames, Sponsor.Poki })   // a sponsor's board, on its own portal only
                Exclusive<SponsorExclusiveObj>("Board-" + sponsor, "includeSponsors", new[] { sponsor });
            Exclusive<SponsorExclusiveObj>("NotOnCrazyGames", "excludeSponsors", new[] { Sponsor.CrazyGames });
            Exclusive<PublisherExclusiveObj>("PublisherBoard-CrazyGames", "includePublishers", new[] { Publisher.CrazyGames });
        }

        /// <summary>A blank placeholder carrying <typeparamref name="T"/>, its private serialized list set as in the inspector.</summary>
        private static void Exclusive<T>(string name, string field, object value) where T : Component =>
            typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Obj<T>(name), value);
    }
}
