/*
 * Registers each lake in a shared static list and uses the lake's trigger volume to flag when the
 * local player's car enters or leaves the water, while bullets hitting it splash. While that flag
 * holds and the car is below the surface, each physics step keeps the camera above the water,
 * clamps the car's depth and stores that depth on the car.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Zalritor {
	public class Lake: MonoBehaviour {
		public static List<Lake> lakes;
		public Transform waterSurfaceTF;
		public Color underwaterFogColor;
		public float minCamHeight = 4;
		public float maxDepth = 3;
		public float underwaterFogDist = 200;
		/// <summary>
		/// Read once in Start, so later moves of the surface are not seen.
		/// </summary>
		float waterY;
		mgCar car;
		bool playerIsInWater;
		bool fogEnabledAboveWater;
		BoxCollider boxCol;
		Camera cam;
		void Start () {
			if (lakes == null) {
				lakes = new List<Lake>();
			}
			lakes.Add(this);
			cam = Camera.main;
			boxCol = GetComponent<BoxCollider>();
			fogEnabledAboveWater = RenderSettings.fog;
			waterY = waterSurfaceTF.position.y;
		}
		void OnDestroy () {
			lakes = null;
		}
		void OnDisable () {
			lakes = null;
		}
		void OnTriggerEnter (Collider col) {
			if (col.transform.root.tag == "Bullet") {
				col.transform.root.GetComponent<mgProjectile>().splash();
			} else {
				// The car is fetched on the first non-bullet contact; with no client, nothing is
				// flagged.
				if (car == null) {
					if (Game.s.client != null) {
						car = Game.s.client.drivingCar;
					} else {
						return;
					}
				}
				if (col.transform.root.tag != "Player") {
					return;
				}
				// Only the player's "NetSphere" collider toggles the flag.
				if (col.transform.name != "NetSphere") {
					return;
				}
				if (!(bool)car) {
					return;
				}
				car.isInLake = true;
				playerIsInWater = true;
			}
		}
		void OnTriggerExit (Collider col) {
			if (col.transform.root.tag != "Player") {
				return;
			}
			if (col.transform.name != "NetSphere") {
				return;
			}
			car.isInLake = false;
			playerIsInWater = false;
		}
		void FixedUpdate () {
			if (car == null) {
				return;
			}
			if (!car.isInLake || !playerIsInWater) {
				return;
			}
			if (car.tf.position.y > waterY) {
				return;
			}
			if (minCamHeight > 0 && cam.transform.position.y < waterY + minCamHeight) {
				cam.transform.position = new Vector3(cam.transform.position.x, waterY + minCamHeight, cam.transform.position.z);
			}
			// Example: with waterY 10 and maxDepth 3, a car at y 5 is moved to y 7, giving
			// underwaterDepth 3.
			if (car.tf.position.y < waterY - maxDepth) {
				car.tf.position = new Vector3(car.tf.position.x, waterY - maxDepth, car.tf.position.z);
			}
			car.underwaterDepth = waterY - car.tf.position.y;
		}
	}
}
