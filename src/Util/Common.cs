/*
 * Resolves shaders by name through three fallbacks: Shader.Find, then every loaded Shader object,
 * then an index of shaders pulled from loaded asset bundles. Each result is cached per name. The
 * file also lazily computes and keeps the terrain layer mask.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HearthBelow.Util;

/// <summary>
/// Shader lookup by name. Valheim keeps many of its shaders inside
/// asset bundles (Shader.Find can't see them), so we search asset bundles too.
/// </summary>
public static class ShaderLibrary
{
    /// <summary>
    /// Misses are cached too: once a name maps to null, later calls return null without searching
    /// again.
    /// </summary>
    private static readonly Dictionary<string, Shader> Cache = new();
    private static Dictionary<string, Shader> _fromBundles;

    public static Shader Find(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        var shader = Shader.Find(name);
        if (shader == null)
        {
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s != null && s.name == name) { shader = s; break; }
            }
        }
        if (shader == null && All().TryGetValue(name, out var fromBundle))
            shader = fromBundle;
        Cache[name] = shader;
        return shader;
    }

    private static Dictionary<string, Shader> All()
    {
        // The bundle index is built once, so bundles loaded afterwards are never scanned.
        if (_fromBundles != null) return _fromBundles;
        var shaders = new Dictionary<string, Shader>();
        foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
        {
            // Later writes overwrite earlier ones, so a bundle shader with a duplicate name
            // replaces the loaded one.
            if (s != null) shaders[s.name] = s;
        }
        foreach (var bundle in Resources.FindObjectsOfTypeAll<AssetBundle>())
        {
            // Streamed scene bundles are skipped because LoadAllAssets cannot be used on them.
            if (bundle == null || bundle.isStreamedSceneAssetBundle) continue;
            try
            {
                foreach (var shader in bundle.LoadAllAssets<Shader>())
                {
                    if (shader != null) shaders[shader.name] = shader;
                }
            }
            catch (System.Exception e)
            {
                HearthBelowPlugin.HearthBelowLogger.LogDebug(
                    $"Skipped shaders in bundle {bundle.name}: {e.Message}");
            }
        }
        HearthBelowPlugin.HearthBelowLogger.LogDebug(
            $"Shader library built: {shaders.Count} shaders");
        return _fromBundles = shaders;
    }
}

/// <summary>
/// Valheim physics/ground layer masks.
/// </summary>
public static class Layers
{
    /// <summary>
    /// Zero means "not computed yet", so if GetMask returns 0 the lookup repeats on every access.
    /// </summary>
    private static int _terrain;

    /// <summary>Terrain layer mask.</summary>
    public static int Terrain =>
        _terrain == 0 ? _terrain = LayerMask.GetMask("terrain") : _terrain;
}
