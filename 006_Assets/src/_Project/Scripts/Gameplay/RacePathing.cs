/*
 * Holds the race track as an ordered list of positions with rotations, registered as a static
 * singleton and on the shared Game object when it wakes. Points start empty in Awake and are
 * filled through addPoint. The race manager uses the first point as the start and finish place.
 */
using System.Collections.Generic;
using Zalritor;
using UnityEngine;

namespace Zalritor
{
  public struct Point     // the only reason this is here, is because var Points is in this class
  {
    public Vector3 position;
    public Quaternion rotation;
    public Point(Vector3 pos, Quaternion rot)
    {
      position = pos;
      rotation = rot;
    }
  }

  public class Paths : MonoBehaviour   
  {
    public static Paths s;

    public List<Point> points;      

    void Awake() 
    {
      s = this;

      Game g = Game.s;
      g.paths = this;

      points = new List<Point>();
    }


    /// <summary>
    /// Puts a sphere at each point to make the path visible. The spheres are not kept or removed
    /// here.
    /// </summary>
    public void showPaths() 
    {
      foreach(Point point in points)
      {
        GameObject go_Primitive =  GameObject.CreatePrimitive( PrimitiveType.Sphere );
        Transform tf_Primitive = go_Primitive.transform;
        tf_Primitive.position = point.position;
      }

    }

    public void addPoint(Vector3 pos, Quaternion rot)
    {
      points.Add(new Point(pos, rot));
    }

  }  // class Paths 
}
