// Stand-in for the game's actors and items: characters and the player, held items with their shared data and
// attack, rocks that check their support, the build marker's circle projector and a distance helper.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
	private static readonly List<Character> Characters = new();

	public ZNetView m_nview;
	public Rigidbody m_body;
	public Collider m_collider;
	public float m_maxAirAltitude;
	public float m_health = 25f;

	protected virtual void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_body = GetComponent<Rigidbody>();
		m_collider = GetComponent<Collider>();
		Characters.Add(this);
	}

	private void OnDestroy() => Characters.Remove(this);

	public static List<Character> GetAllCharacters() => Characters;

	public virtual bool IsPlayer() => false;
	public virtual bool IsDebugFlying() => false;
	public bool IsDead() => m_health <= 0f;
}

public class Player : Character
{
	public static Player m_localPlayer;

	public GameObject m_placeMarker;
	public float m_scrollAmountThreshold = 0.1f;
	public float m_stamina = 100f;

	// Host-side: what the player holds, where they look, what they are doing and how skilled they are.
	public ItemDrop.ItemData m_rightItem;
	public Vector3 m_lookDir = Vector3.forward;
	public bool m_debugFly;
	public bool m_running;
	public bool m_placeMode;
	public readonly Dictionary<Skills.SkillType, float> m_skillFactors = new();

	public override bool IsPlayer() => true;
	public override bool IsDebugFlying() => m_debugFly;
	public ItemDrop.ItemData GetRightItem() => m_rightItem;
	public Vector3 GetLookDir() => m_lookDir;
	public bool IsRunning() => m_running;
	public bool InPlaceMode() => m_placeMode;
	public float GetStamina() => m_stamina;
	public float GetSkillFactor(Skills.SkillType skill) => m_skillFactors.GetValueOrDefault(skill);

	public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);
}

public class Skills
{
	public enum SkillType
	{
		None = 0,
		Pickaxes = 12,
	}
}

public class ItemDrop : MonoBehaviour
{
	public class ItemData
	{
		public SharedData m_shared = new();

		public class SharedData
		{
			public string m_name = "";
			public GameObject m_spawnOnHitTerrain;
			public Attack m_attack;
			public Skills.SkillType m_skillType;
			public int m_toolTier;
		}
	}
}

public class Attack
{
	public float m_attackStamina = 20f;
	public float m_attackRange = 1.5f;
	public float m_attackHeight = 0.6f;
	public float m_attackOffset;
	public float m_attackRayWidth;
	public float m_attackAngle = 90f;
	public float m_maxYAngle;

	// Spawns the tool's terrain-hit prefab where a swing struck the ground.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
	{
		var spawned = new GameObject(prefab.name + "(Clone)");
		spawned.transform.position = hitPoint;
		return spawned;
	}
}

public class MineRock5 : MonoBehaviour
{
	public bool m_supportCheck = true;

	// Host-side: how many times the rock has checked what holds it up.
	public int m_supportChecks;

	public void CheckSupport() => m_supportChecks++;
}

public class CircleProjector : MonoBehaviour
{
	public GameObject m_prefab;
}

public static class Utils
{
	public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}
