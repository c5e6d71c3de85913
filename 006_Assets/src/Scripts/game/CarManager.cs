using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zalritor
{
	/// <summary>
	/// The scene's drivable cars (the entities waiting as pick-ups), numbered alike on every client (netID 1..n by
	/// name) and set up, and who sits in which: insertPlayer seats a player's soldier in a car, exitPlayer lets it out again.
	/// The master answers RPCenterCar/RPCexitCar with them and echoes the change to the others.
	/// </summary>
	public class CarManager : MonoBehaviour
	{
		public static CarManager s;
		[NonSerialized] public List<mgCar> cars;
		Game g;

		void Awake()
		{
			s = this;
			g = Game.s;
		}

		void Start()
		{
			registerCars();
		}

		void registerCars()
		{
			cars = FindObjectsOfType<mgCar>().Where(c => c.isPickUp).OrderBy(c => c.name, StringComparer.Ordinal).ToList();
			for (int i = 0; i < cars.Count; i++)
			{
				cars[i].netID = i + 1;
				cars[i].init();	// its gun and the rest, as Player.init does for a player's own entity
			}
		}

		mgCar getCar(int netID)
		{
			if (cars == null)
				registerCars();
			return cars.FirstOrDefault(c => c && c.netID == netID);
		}

		public mgCar getNearestFreeCar(Vector3 pos, float maxDist)
		{
			if (cars == null)
				registerCars();
			return cars.Where(c => c && !c.hasPlayer && Vector3.Distance(c.tf.position, pos) <= maxDist)
				.OrderBy(c => Vector3.Distance(c.tf.position, pos)).FirstOrDefault();
		}

		/// <summary>Seat the player with this view ID in car netID; false if either is unknown or someone else drives it.</summary>
		public bool insertPlayer(int netID, int playerViewID)
		{
			mgCar car = getCar(netID);
			Player player = g.getPlayerWithPhotonID(playerViewID);
			if (!car || !player)
				return false;
			if (car.hasPlayer && car.player != player)
				return false;
			if (player.drivingCar == car)
				return true;
			car.insertPlayer(player);
			player.drivingCar = car;
			player.isInCar = true;
			if (player.soldier)
				player.soldier.toggleIsDriving(true, car);
			return true;
		}

		/// <summary>Let the player with this view ID out of car netID; false unless that player drives it.</summary>
		public bool exitPlayer(int netID, int playerViewID, bool carIsExploding)
		{
			mgCar car = getCar(netID);
			Player player = g.getPlayerWithPhotonID(playerViewID);
			if (!car || !player || player.drivingCar != car)
				return false;
			car.ejectPlayer(carIsExploding);
			return true;
		}
	}
}
