/*
 * Checks two helpers. ShakeLoose runs a support check on each rock near a point, counting a rock
 * with several areas once and skipping rocks with support checks off and rocks far away. A repeat
 * call close to the last one in the same frame is skipped. ShaderLibrary.Find finds live shaders,
 * then shaders in asset bundles that are not streamed scenes, and keeps a miss even after the
 * shader appears.
 */
using HearthBelow.Util;
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

namespace HearthBelow.Tests;

public class RockAndShaderTests : GameTest
{
	private MineRock5 Rock(Vector3 position, bool supportCheck, int areas)
	{
		GameObject rock = World.Add("rock");
		for (int i = 0; i < areas; i++)
		{
			// Each area is a box collider on the static_solid layer, a metre right of the one
			// before.
			GameObject area = World.Add("area");
			area.transform.SetParent(rock.transform);
			area.transform.position = position + Vector3.right * i;
			area.layer = LayerMask.NameToLayer("static_solid");
			area.AddComponent<BoxCollider>();
		}
		MineRock5 mineRock = rock.AddComponent<MineRock5>();
		mineRock.m_supportCheck = supportCheck;
		return mineRock;
	}

	[Fact]
	public void ShakeLooseChecksEachNearRockOnceAndSkipsARepeatInTheSameFrame()
	{
		MineRock5 near = Rock(new Vector3(2f, 0f, 0f), true, 2);
		MineRock5 settled = Rock(new Vector3(-2f, 0f, 0f), false, 1);
		MineRock5 far = Rock(new Vector3(20f, 0f, 0f), true, 1);
		Frames();

		MineRockSupport.ShakeLoose(Vector3.zero, 1f);
		MineRockSupport.ShakeLoose(new Vector3(0.05f, 0f, 0f), 1f);
		// The near rock has two areas but one check; the second call, 0.05 away in the same frame,
		// adds nothing.
		Assert.Equal((1, 0, 0), (near.m_supportChecks, settled.m_supportChecks, far.m_supportChecks));
		MineRockSupport.ShakeLoose(new Vector3(0.5f, 0f, 0f), 1f);
		Frames();
		MineRockSupport.ShakeLoose(new Vector3(0.5f, 0f, 0f), 1f);
		// The call 0.5 away counts even within the same frame, and the repeat after a new frame
		// counts again: 3 in all.
		Assert.Equal(3, near.m_supportChecks);
	}

	[Fact]
	public void ShaderLookupFindsLiveThenBundledShadersAndKeepsAMiss()
	{
		ForgetShaders();
		var live = new Shader("Test/Live");
		var bundled = new Shader("Test/Bundled");
		var bundle = new AssetBundle("shaders", bundled);
		// A streamed scene bundle is not searched, so its shader is not found.
		var scene = new AssetBundle("scene", new Shader("Test/Scene")) { isStreamedSceneAssetBundle = true };
		try
		{
			Assert.Same(live, ShaderLibrary.Find("Test/Live"));
			Assert.Same(bundled, ShaderLibrary.Find("Test/Bundled"));
			Assert.Null(ShaderLibrary.Find("Test/Scene"));
			Assert.Null(ShaderLibrary.Find("Test/Later"));
			var later = new Shader("Test/Later");
			// The miss is kept, so a shader made afterwards is still not found.
			Assert.Null(ShaderLibrary.Find("Test/Later"));
			Object.Destroy(later);
		}
		finally
		{
			foreach (Object made in new Object[] { live, bundled, bundle, scene }) Object.Destroy(made);
			// Clears the cache again so the kept misses of this test reach no other test.
			ForgetShaders();
		}
	}
}
