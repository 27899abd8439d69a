/*
 * Checks how two terrain compilers at the same spot are settled. Compiler builds one, with or
 * without a ZDO holding carve and terrain byte arrays of chosen lengths, and Resolve is handed the
 * newcomer. The loser is expected to be destroyed, leaving the winner alone in
 * TerrainComp.s_instances. Acquire is checked for reusing a registered compiler, making none while
 * an unspawned compiler ZDO sits there, and making one when nothing is there.
 */
using System.Linq;
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

namespace HearthBelow.Tests;

public class DedupTests : GameTest
{
	private static readonly Vector3 Spot = new(1f, 0f, 1f);

	// A compiler in the world's one zone, with a ZDO holding that many carve and terrain bytes, or with none.
	private TerrainComp Compiler(int carve, int terrain, bool zdo = true)
	{
		GameObject go = World.Add("_TerrainCompiler");
		go.transform.position = Spot;
		ZNetView view = go.AddComponent<ZNetView>();
		if (zdo)
		{
			// The arrays are all zeros; only their lengths matter to the preference.
			view.m_zdo = ZDOMan.instance.CreateNewZDO(Spot, "_TerrainCompiler".GetStableHashCode());
			if (carve > 0) view.m_zdo.Set(CarveData.ZdoKey, new byte[carve]);
			if (terrain > 0) view.m_zdo.Set(ZDOVars.s_TCData, new byte[terrain]);
		}
		return go.AddComponent<TerrainComp>();
	}

	[Fact]
	public void TheCompilerWithMoreCarvingStaysAndTakesOnlyLargerDataFromTheOther()
	{
		TerrainComp first = Compiler(10, 30);
		TerrainComp arriving = Compiler(20, 5);
		Assert.True(TerrainCompDedup.Resolve(arriving));
		Assert.True(first == null);
		Assert.Equal(new[] { arriving }, TerrainComp.s_instances);
		ZDO kept = arriving.m_nview.GetZDO();
		// The survivor keeps its own 20 carve bytes and takes the first's 30 terrain bytes, which
		// outnumber its own 5.
		Assert.Equal((20, 30), (kept.GetByteArray(CarveData.ZdoKey).Length, kept.GetByteArray(ZDOVars.s_TCData).Length));
	}

	[Theory]
	[InlineData(5, 5, true, 9, 9, false, false)] // a compiler with no ZDO always loses
	[InlineData(5, 5, false, 0, 0, true, true)]
	[InlineData(5, 9, true, 5, 9, true, false)] // a tie keeps the one already there
	[InlineData(5, 1, true, 5, 2, true, true)] // equal carving: the terrain data decides
	public void PreferenceGoesByZdoThenCarveThenTerrainBytes(int carve, int terrain, bool zdo, int arrivingCarve, int arrivingTerrain, bool arrivingZdo, bool kept)
	{
		TerrainComp first = Compiler(carve, terrain, zdo);
		TerrainComp arriving = Compiler(arrivingCarve, arrivingTerrain, arrivingZdo);
		Assert.Equal(kept, TerrainCompDedup.Resolve(arriving));
		Assert.Equal(kept ? arriving : first, TerrainComp.s_instances.Single());
	}

	[Fact]
	public void AcquireTakesTheRegisteredCompilerAndMakesNoneBesideAnUnspawnedOne()
	{
		TerrainComp registered = Compiler(0, 0);
		Assert.Same(registered, TerrainCompDedup.Acquire(World.Ground));

		ZNetScene.instance.Destroy(registered.gameObject);
		// A compiler ZDO at the same spot with no spawned object makes Acquire return null instead
		// of building a second compiler.
		ZDO unspawned = ZDOMan.instance.CreateNewZDO(Spot, "_TerrainCompiler".GetStableHashCode());
		Assert.Null(TerrainCompDedup.Acquire(World.Ground));

		ZDOMan.instance.DestroyZDO(unspawned);
		// With that ZDO gone, Acquire builds a compiler, and it is the only instance.
		TerrainComp made = TerrainCompDedup.Acquire(World.Ground);
		Assert.Equal(new[] { made }, TerrainComp.s_instances);
	}
}
