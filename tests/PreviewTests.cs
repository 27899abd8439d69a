/*
 * Tests of the dig preview on a fresh GameWorld: the Keypad5 toggle and its centre message, what
 * blocks that key, where the marker stands and how big its outline is, and how the projector acts
 * off the ground or without its default shader. GameTest.Dispose puts back every setting these
 * tests change.
 */
using HearthBelow.Digging;
using UnityEngine;
using Xunit;
using static HearthBelow.HearthBelowPlugin;

namespace HearthBelow.Tests;

public class PreviewTests : GameTest
{
	[Fact]
	public void ToggleKeyFlipsThePreviewWithACentreMessage()
	{
		Tap(KeyCode.Keypad5);
		Assert.Equal((Toggle.On, "Dig preview on"), (DigPreview.Value, MessageHud.s_lastCenterMessage));
		Tap(KeyCode.Keypad5);
		Assert.Equal((Toggle.Off, "Dig preview off"), (DigPreview.Value, MessageHud.s_lastCenterMessage));
	}

	[Fact]
	public void ToggleKeyNeedsADigToolAndNoOpenChat()
	{
		// A focused chat blocks the first tap. It is cleared before the second tap, so only the
		// tool, whose hit prefab holds no TerrainOp, blocks that one.
		Chat.instance = new Chat { m_focused = true };
		Tap(KeyCode.Keypad5);
		Chat.instance = null;
		// A tool whose terrain-hit prefab holds no TerrainOp is no dig tool.
		World.Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_spawnOnHitTerrain = World.Add("vfx_hit") } };
		Tap(KeyCode.Keypad5);
		Assert.Equal((Toggle.Off, ""), (DigPreview.Value, MessageHud.s_lastCenterMessage));
	}

	[Fact]
	public void MarkerStandsAtTheSwingsHitClampedToTheToolAndOnTheGround()
	{
		// A ledge half a metre high west of x = -2.
		GameObject ledge = World.Add("Ledge");
		ledge.layer = LayerMask.NameToLayer("terrain");
		BoxCollider box = ledge.AddComponent<BoxCollider>();
		box.center = new Vector3(-10f, 0.25f, 0f);
		box.size = new Vector3(16f, 0.5f, 64f);
		DigPreview.Value = Toggle.On;
		SavedDigRadius.Value = 3.5f;
		SavedDigShape.Value = DigShape.Cube;
		Frames();

		DigProjector marker = Marker;
		// The look direction (0, -1, 2) carries the swing to two metres ahead of the player, onto
		// the flat ground.
		Assert.Equal("(0.00, 0.00, 2.00)", marker.transform.position.ToString());
		// The pickaxe's tier 2 caps the radius at 3.
		Assert.Equal((3f, true, "Sprites/Default"), (marker.Radius, marker.Square, marker.MaterialSource));
		// The outline's first point, the cube's corner at (-3, 5), lies on the ledge.
		Vector3 corner = marker.GetComponent<LineRenderer>().GetPosition(0);
		// Centre (0, 2) plus radius 3 on both axes gives the corner (-3, 5). The ledge spans x
		// from -18 to -2, so the corner's height comes from the ledge's top at 0.5.
		Assert.InRange(Utils.DistanceXZ(corner, new Vector3(-3f, 0f, 5f)), 0f, 0.15f);
		Assert.InRange(corner.y, 0.55f, 0.7f);

		// Looking straight up, the ray finds no ground, so the marker hides.
		World.Player.m_lookDir = Vector3.up;
		Frames();
		Assert.False(marker.gameObject.activeSelf);
	}

	[Fact]
	public void ProjectorHidesOffTheGroundAndBorrowsThePrefabMaterialWithoutATrustedShader()
	{
		Object.Destroy(Shader.Find("Sprites/Default"));
		ForgetShaders();
		try
		{
			var projector = World.Add("Projector").AddComponent<DigProjector>();
			Assert.True(projector.Bind(World.Player.m_placeMarker.GetComponentInChildren<CircleProjector>().m_prefab, LayerMask.GetMask("terrain")));
			Assert.Equal("borrowed (Custom/Piece)", projector.MaterialSource);

			// Most of the outer ring lies beyond the ground's edge at x = 32.
			projector.transform.position = new Vector3(33.2f, 0f, 0f);
			Frames();
			Assert.False(projector.GetComponent<LineRenderer>().enabled);
			projector.transform.position = new Vector3(20f, 0f, 0f);
			Frames();
			Assert.True(projector.GetComponent<LineRenderer>().enabled);
		}
		finally
		{
			// The world's static constructor creates this shader only once per process, so the
			// test restores it here for the tests that follow.
			_ = new Shader("Sprites/Default");
			ForgetShaders();
		}
	}
}
