// Plays the game's part: a small world as the game has it once a player is in it. Flat ground (a heightmap
// with a terrain collider), a camera that zooms with the wheel, the Hud, a build marker holding a circle
// projector, and the local player holding a pickaxe.
using TMPro;
using UnityEngine;

namespace HearthBelow.Example;

public sealed class GameWorld
{
	// The engine's built-in shader, there for the life of the process.
	static GameWorld() => _ = new Shader("Sprites/Default");

	public readonly Heightmap Ground;
	public readonly Player Player;
	public readonly ItemDrop.ItemData Pickaxe;
	public readonly GameCamera Camera;
	private readonly GameObject _root = new("World");

	public GameWorld()
	{
		new ZDOMan();
		Add("_ZoneSystem").AddComponent<ZoneSystem>();
		Add("_NetScene").AddComponent<ZNetScene>();

		GameObject ground = Add("Heightmap");
		ground.layer = LayerMask.NameToLayer("terrain");
		BoxCollider surface = ground.AddComponent<BoxCollider>();
		surface.center = new Vector3(0f, -0.5f, 0f);
		surface.size = new Vector3(64f, 1f, 64f);
		Ground = ground.AddComponent<Heightmap>();
		Ground.m_terrainCompilerPrefab = Add("_TerrainCompiler");

		GameObject camera = Add("Main Camera");
		camera.transform.position = new Vector3(0f, 3f, -4f);
		camera.AddComponent<Camera>();
		Camera = camera.AddComponent<GameCamera>();

		Hud hud = Add("Hud").AddComponent<Hud>();
		hud.m_rootObject = Add("HudRoot");
		hud.m_hoverName = Add("HoverName").AddComponent<TextMeshProUGUI>();
		hud.m_hoverName.font = new TMP_FontAsset { name = "Norse" };

		GameObject segment = Add("Segment");
		segment.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Piece"));
		GameObject marker = Add("PlaceMarker");
		GameObject circle = Add("CircleProjector");
		circle.transform.SetParent(marker.transform);
		circle.AddComponent<CircleProjector>().m_prefab = segment;

		GameObject terrainHit = Add("digg_v3");
		terrainHit.AddComponent<TerrainOp>();
		Pickaxe = new ItemDrop.ItemData();
		Pickaxe.m_shared.m_name = "$item_pickaxe_antler";
		Pickaxe.m_shared.m_spawnOnHitTerrain = terrainHit;
		Pickaxe.m_shared.m_attack = new Attack { m_attackRange = 2.5f, m_attackHeight = 1f, m_attackStamina = 10f };
		Pickaxe.m_shared.m_skillType = Skills.SkillType.Pickaxes;
		Pickaxe.m_shared.m_toolTier = 2;
		Localization.instance.AddWord("item_pickaxe_antler", "Antler pickaxe");

		GameObject body = Add("Player");
		body.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
		body.AddComponent<Rigidbody>();
		body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.8f, 0.8f);
		body.layer = LayerMask.NameToLayer("character");
		Player = body.AddComponent<Player>();
		Player.m_placeMarker = marker;
		Player.m_rightItem = Pickaxe;
		// Looking ahead and down, so a swing lands two metres in front.
		Player.m_lookDir = new Vector3(0f, -1f, 2f).normalized;
		Player.m_skillFactors[Skills.SkillType.Pickaxes] = 0.2f;
		Player.m_localPlayer = Player;
	}

	public GameObject Add(string name)
	{
		var go = new GameObject(name);
		go.transform.SetParent(_root.transform);
		return go;
	}

	// Unloads the world, with the terrain compilers the game spawned in it.
	public void Destroy()
	{
		foreach (TerrainComp compiler in TerrainComp.s_instances.ToArray()) Object.Destroy(compiler.gameObject);
		Object.Destroy(_root);
		Player.m_localPlayer = null;
	}
}

// The game's camera: it zooms with whatever the mouse wheel hands it through ZInput.
public class GameCamera : MonoBehaviour
{
	public float m_distance = 4f;

	private void Update() => m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * 10f, 1f, 8f);
}
