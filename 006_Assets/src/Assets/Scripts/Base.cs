using UnityEngine;

namespace Zalritor
{
    /// <summary>A position with a rotation (a spawn point).</summary>
    public struct PosRot
    {
        public Vector3 pos;
        public Quaternion rot;

        public PosRot(Vector3 pos, Quaternion rot)
        {
            this.pos = pos;
            this.rot = rot;
        }
    }

    /// <summary>
    /// A team's home base: where its players spawn and where its flag stands. GameManager moves the
    /// two bases to the room's base slots ("BaseTeam-red-posN"); the spawn point is the child named
    /// "spawnTF" (the base itself when it has none).
    /// </summary>
    public class Base : MonoBehaviour
    {
        public static Base red, blue;

        public TeamName teamName;
        [System.NonSerialized] public Transform tf;
        [System.NonSerialized] public Transform spawnTF;

        public Vector3 pos => tf.position;
        public Vector3 spawnPos => spawnTF.position;
        public Quaternion spawnRot => spawnTF.rotation;

        void Awake()
        {
            tf = transform;
            spawnTF = tf.Find("spawnTF");
            if (spawnTF == null) spawnTF = tf;
            if (teamName == TeamName.Red) red = this;
            else blue = this;
        }
    }
}
