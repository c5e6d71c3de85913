using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor
{
	/// <summary>
	/// One player of the match (the local client, another client or a bot), on the network player
	/// object beside mgNetPlayer. It owns the player's entity (the car it drives, or its soldier), its
	/// team, and its per-round counters and XP.
	/// </summary>
	public class Player : MonoBehaviour
	{
		// read by the QA cheat registry by reflection: keep these public fields
		public int actorID;
		public bool isBot;
		public string nickname = "";
		public string teamName = "";
		public bool isClient;

		[NonSerialized] public int photonID, netID;
		[NonSerialized] public TeamName teamNameEnum, enemyTeamNameEnum;
		[NonSerialized] public string enemyTeamName = "";
		[NonSerialized] public Transform tf;
		[NonSerialized] public mgNetPlayer netPlayer;
		[NonSerialized] public PlayerEntity curEntity;
		[NonSerialized] public mgCar drivingCar;
		[NonSerialized] public mgSoldier soldier;
		[NonSerialized] public bool isInCar, canExitCar, isEnemy, botIsFinished, reported;

		[NonSerialized] public int curLevel, curXP, xpEarned, killsWon, deathsDone, flagsWon, goalsWon;
		[NonSerialized] public bool savedClientXP, killedHoldingFlag;
		[NonSerialized] public int cFreezeMode;
		[NonSerialized] public float secsSinceKilled, timeOfLastActivity;
		/// <summary>Damage the local client did to this player (its share of a kill made by another).</summary>
		[NonSerialized] public float dmgLocalPlayerCaused;
		/// <summary>Damage this player did since its team's last flag capture (capture-assist XP).</summary>
		[NonSerialized] public float damageICausedSinceCapture;
		/// <summary>Damage taken in this life.</summary>
		[NonSerialized] public float damageRecord;
		[NonSerialized] public int rankWon;
		[NonSerialized] public double rankWonElapsedTime;

		bool _isAlive = true;
		readonly HashSet<(int attacker, double timestamp)> damageThisLife = new HashSet<(int, double)>();
		Game g;

		public bool isAlive
		{
			get { return _isAlive && (curEntity == null || curEntity.isAlive); }
			set { _isAlive = value; }
		}

		void Awake()
		{
			g = Game.s;
			tf = transform;
			netPlayer = GetComponent<mgNetPlayer>();
		}

		void Update()
		{
			secsSinceKilled += Time.deltaTime;
		}

		/// <summary>
		/// Sets the player up when it spawns: who it is, its team names, and its entity — the
		/// PlayerEntity on this object, else the car prefab for carNum (1-based; 0 takes the first) —
		/// which it inserts itself into.
		/// </summary>
		public void init(bool isClient, int viewID, int actorID, string teamName, int carNum, bool isDriving)
		{
			g = Game.s;
			tf = transform;
			netPlayer = GetComponent<mgNetPlayer>();
			this.isClient = isClient;
			this.actorID = actorID;
			photonID = netID = viewID;
			timeOfLastActivity = Time.time;
			if (!string.IsNullOrEmpty(teamName)) setTeamNames(teamName);
			if (isClient) g.client = this;

			PlayerEntity entity = GetComponent<PlayerEntity>();
			if (entity == null)
			{
				GameObject[] cars = GameData.s.settings.carPrefabs;
				if (cars == null || cars.Length == 0)
				{
					Debug.LogError("Player.init: no entity on " + name + " and no car prefabs to spawn one");
					return;
				}
				GameObject car = Instantiate(cars[Mathf.Clamp(carNum - 1, 0, cars.Length - 1)], tf.position, tf.rotation);
				car.name = (nickname.Length > 0 ? nickname : name) + " car";
				entity = car.GetComponent<PlayerEntity>();
			}
			if (entity.statusTag == null) entity.statusTag = entity.GetComponentInChildren<PlayerStatusTag>(true);
			entity.init();
			entity.insertPlayer(this);
		}

		#region team

		public void assignTeam(TeamName team)
		{
			assignTeam(team.ToString());
		}

		/// <summary>Joins the team: names, the entity's colours and home base. fromNetwork: the team came
		/// from the player's properties, so they are not written again.</summary>
		public void assignTeam(string newTeamName, bool fromNetwork = false)
		{
			setTeamNames(newTeamName);
			Base home = teamNameEnum == TeamName.Blue ? Base.blue : Base.red;
			var entities = new List<PlayerEntity>();
			foreach (PlayerEntity entity in new PlayerEntity[] { curEntity, drivingCar, soldier })
			{
				if (entity == null || entities.Contains(entity)) continue;
				entities.Add(entity);
				entity.homeBase = home;
				entity.assignTeam(teamName);
			}
			if (isClient && !fromNetwork && Game.isMultiplayer && GameManager.s != null && GameManager.s.myProps != null)
				GameManager.s.setMyCustomProp("teamName", teamName);
		}

		void setTeamNames(string newTeamName)
		{
			teamName = newTeamName.ToLower();
			teamNameEnum = teamName == "blue" ? TeamName.Blue : TeamName.Red;
			enemyTeamNameEnum = teamNameEnum == TeamName.Blue ? TeamName.Red : TeamName.Blue;
			enemyTeamName = enemyTeamNameEnum.ToString().ToLower();
		}

		public void assignIsEnemy()
		{
			isEnemy = g.hasClient && g.client != this && teamName != g.client.teamName;
		}

		/// <summary>The entities of this player's team, itself left out.</summary>
		public List<PlayerEntity> getTeammates()
		{
			var mates = new List<PlayerEntity>();
			foreach (Player p in g.getAllPlayers())
				if (p != this && p.teamName == teamName && p.curEntity != null) mates.Add(p.curEntity);
			return mates;
		}

		public List<PlayerEntity> getTeamEnemies()
		{
			var enemies = new List<PlayerEntity>();
			foreach (Player p in g.getTeamEnemies(this))
				if (p.curEntity != null) enemies.Add(p.curEntity);
			return enemies;
		}

		#endregion

		#region level and XP

		/// <summary>Takes the player's total XP and the level it makes.</summary>
		public void assignLevel(int xp)
		{
			curXP = xp;
			curLevel = Game.calcLevel(xp);
		}

		public int getXPearned()
		{
			return xpEarned;
		}

		public void assignXPearned(int xp)
		{
			xpEarned = xp;
		}

		public void addXPearned(int xp)
		{
			xpEarned += xp;
			if (isClient && GameManager.s != null && GameManager.s.myProps != null)
				GameManager.s.setMyCustomProp("xpEarned", xpEarned.ToString());
		}

		public void resetXPearned()
		{
			xpEarned = 0;
		}

		/// <summary>The client shot the valentine heart.</summary>
		public void valentineKill()
		{
			int xp = Mathf.RoundToInt(100 * GameData.s.settings.earnXPcoef);
			addXPearned(xp);
			if (GameManager.s != null) GameManager.s.informXPEarned(Mathf.FloorToInt(xp * Game.xpCoef), "Valentine");
		}

		#endregion

		#region life

		/// <summary>Counts a hit once: false when this attacker's hit at this time was already taken.</summary>
		public bool recordDamageThisLife(int attackerPhotonID, float dmg, PlayerEntity.InjuryCause injuryCause, double timestamp)
		{
			if (!damageThisLife.Add((attackerPhotonID, timestamp))) return false;
			damageRecord += Mathf.Abs(dmg);
			return true;
		}

		/// <summary>The player's entity came back to life.</summary>
		public void revive()
		{
			_isAlive = true;
			damageThisLife.Clear();
			damageRecord = 0;
		}

		/// <summary>Tells the other clients this player's entity is gone (they show "nickname msg").
		/// Only the player's owner sends it: the client itself, or the master client for a bot.</summary>
		public string selfDestruct(string msg)
		{
			bool owner = isClient || (isBot && PhotonNetwork.isMasterClient);
			if (owner && Game.isMultiplayer && netPlayer != null && PhotonNetwork.room != null)
				netPlayer.photonView.RPC("RPCselfDestruct", PhotonTargets.Others, photonID, msg);
			return msg;
		}

		/// <summary>The pause menu's self-destruct: the entity the player is in blows up.</summary>
		public void selfDestroy()
		{
			PlayerEntity entity = drivingCar != null ? drivingCar : curEntity;
			if (entity != null) entity.addHealth(-entity.health, PlayerEntity.InjuryCause.Suicide);
		}

		#endregion
	}
}
