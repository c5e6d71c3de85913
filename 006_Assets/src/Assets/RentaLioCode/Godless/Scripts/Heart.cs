/*
 * Floating target that keeps respawning ahead of the local client's vehicle. After 6 seconds of
 * life, being more than 1000 units from the client makes it relocate. A hit from a projectile
 * fired by the client spawns a detonator, credits a valentine kill and relocates it.
 */
using UnityEngine;

namespace Zalritor {
	class Heart: MonoBehaviour {
		public GameObject detonator;
		Game g;
		float lifeTime;
		void Start () {
			g = FindObjectOfType<Game>();
		}
		void FixedUpdate () {
			lifeTime += Time.deltaTime;
			if (g.hasClient && lifeTime > 6 && Vector3.Distance(transform.position, g.client.tf.position)>1000) {
				die();
			}
		}
		void OnCollisionEnter (Collision col) {
			if (col.gameObject.tag == "projectile") {
				print ("ROCKET HIT!");
				if (col.gameObject.GetComponent<mgProjectile>().player.isClient) {
					explode();
				}
			}
		}
		void explode () {
			print ("EXPLODE!");
			g.client.valentineKill();
			Instantiate(detonator, transform.position, Quaternion.identity);
			die ();
		}
		void die () {
			// The clone lands 700 to 1099 units ahead, up to 200 units to either side and 300 to
			// 499 units up, and its lifeTime starts again at zero.
			Instantiate(gameObject, g.client.tf.position + g.client.tf.forward * (700+Random.Range(0,400)) + new Vector3(Random.Range(-200,200), 350+Random.Range(-50,150), Random.Range(-200,200)), Quaternion.identity);
			Destroy(gameObject);
		}
	}
}
