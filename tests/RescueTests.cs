/*
 * Checks how buried bodies are moved up. EjectBuried lifts owned actors within its radius and
 * leaves alone others' actors, far ones and a player flying with the collider off.
 * HandleTerrainCheck is tried at several depths: near the surface, while a compiler without data
 * is pending, and around a carved cave. TryUnbury lets only the ZDO owner move an object, setting
 * both the transform and the rigidbody.
 */
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

namespace HearthBelow.Tests;

public class RescueTests : GameTest
{
	private Character Actor(string name, Vector3 position, bool owned = true)
	{
		GameObject go = World.Add(name);
		go.transform.position = position;
		// Ownership goes by the ZDO's owner: this session's id when owned, otherwise 1.
		go.AddComponent<ZNetView>().m_zdo = new ZDO(position, 0, owned ? ZDOMan.GetSessionID() : 1);
		// The upward velocity lets the test see that a lift zeroes it.
		go.AddComponent<Rigidbody>().linearVelocity = Vector3.up;
		go.AddComponent<BoxCollider>();
		return go.AddComponent<Character>();
	}

	private void Carve(params CarveOp[] ops) =>
		World.Ground.GetAndCreateTerrainCompiler().m_nview.GetZDO().Set(CarveData.ZdoKey, CarveData.Write(ops));

	[Fact]
	public void EjectBuriedLiftsOwnedActorsInRangeButNotANoClippingPlayer()
	{
		Character buried = Actor("Troll", new Vector3(1f, -2f, 1f));
		Character notMine = Actor("Boar", new Vector3(-1f, -2f, 1f), owned: false);
		Character far = Actor("Deer", new Vector3(20f, -2f, 1f));
		World.Player.transform.position = new Vector3(0f, -2f, -1f);
		World.Player.m_debugFly = true;
		World.Player.m_collider.enabled = false;

		// From the origin with radius 5, the Troll at about 2.2 m is in range and the Deer at 20 m
		// is not.
		Rescue.EjectBuried(Vector3.zero, 5f);
		// The lifted Troll stands at y 0, with its max air altitude and velocity reset.
		Assert.Equal((0f, 0f, Vector3.zero.ToString()), (buried.transform.position.y, buried.m_maxAirAltitude, buried.m_body.linearVelocity.ToString()));
		Assert.Equal(new[] { -2f, -2f, -2f }, new[] { notMine.transform.position.y, far.transform.position.y, World.Player.transform.position.y });
	}

	[Fact]
	public void TerrainCheckLeavesBodiesNearTheSurfacePendingOrInOpenAirAndLiftsTheRest()
	{
		Transform body = World.Add("Body").transform;
		bool Check(float y)
		{
			body.position = new Vector3(0f, y, 0f);
			return Rescue.HandleTerrainCheck(body, null, Rescue.CharacterProbeUp, Rescue.CharacterHeadroom);
		}

		// At 0.3 m under the surface the check is not taken up.
		Assert.False(Check(-0.3f));

		GameObject pending = World.Add("_TerrainCompiler");
		pending.AddComponent<ZNetView>();
		pending.AddComponent<TerrainComp>();
		// A compiler object with no ZDO data is pending, so the check is handled but the body
		// stays at -6.
		Assert.True(Check(-6f));
		Assert.Equal(-6f, body.position.y);
		Object.Destroy(pending);

		// A cave from y -4.5 to -1.5.
		Carve(new CarveOp { Id = 1, Type = 0, Shape = 1, Point = new Vector3(0f, -3f, 0f), Radius = 1.5f, FloorHeight = float.NegativeInfinity });
		Assert.True(Check(-5f));
		// Half a metre below the cave floor, the check is handled and the body is not moved.
		Assert.Equal(-5f, body.position.y);

		// Below the cave, the lowest spot with headroom is its floor.
		Assert.True(Check(-6f));
		Assert.Equal(-4.5f, body.position.y, 3);
	}

	[Fact]
	public void OnlyTheOwnerUnburiesAnObject()
	{
		Character mine = Actor("Stone", new Vector3(0f, -2f, 0f));
		Character theirs = Actor("Stone", new Vector3(2f, -2f, 0f), owned: false);
		// Another session's object is refused and stays at y -2.
		Assert.False(Rescue.TryUnbury(theirs.m_nview, theirs.transform, theirs.m_body, Rescue.ItemProbeUp, Rescue.ItemHeadroom));
		Assert.True(Rescue.TryUnbury(mine.m_nview, mine.transform, mine.m_body, Rescue.ItemProbeUp, Rescue.ItemHeadroom));
		// The owned object is lifted to y 0 in both its transform and its rigidbody.
		Assert.Equal((0f, 0f), (mine.transform.position.y, mine.m_body.position.y));
	}
}
