using System;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.World;

/// <summary>Loads the bundled rune stone model ("Runic_RuneStoneModel") from the shared Runic bundle and checks
/// that it is usable: a readable mesh with three submeshes, a renderer and a mesh collider.</summary>
internal static class RuneStoneBundle
{
    internal const string ResourceName = "Runic.Bundles.runic_assets";
    internal const string ModelName = "Runic_RuneStoneModel";
    private static bool _tried;
    private static GameObject? _model;

    // Unity null test: a destroyed asset counts as gone.
    private static bool IsAlive(UnityEngine.Object? o) => o != null;

    /// <summary>The model GameObject, or null when the bundle or its prefabs are unusable.</summary>
    internal static GameObject? Model { get { Load(); return IsAlive(_model) ? _model : null; } }

    private static void Load()
    {
        // One attempt per session; a failed load is not retried.
        if (_tried) return;
        _tried = true;
        try
        {
            if (RunicBundle.Bundle == null) return; // no Runic bundle: stones keep the cloned vanilla stone
            var model = RunicBundle.Get<GameObject>(ModelName);
            var bad = Check(model);
            if (bad is not null)
            {
                Plugin.Log.LogWarning($"Runic: the bundled rune stone is unusable ({bad}); assets: " +
                    $"[{string.Join(", ", RunicBundle.AssetNames)}] - using the cloned vanilla stone.");
                return;
            }
            // _model is set only after Check passes, so Model never returns a model that failed a
            // check.
            _model = model;
            // Check already proved the model and its MeshFilter mesh exist.
            var mesh = model!.GetComponent<MeshFilter>().sharedMesh;
            RunicConfig.LogDebug($"World: '{ModelName}' from '{ResourceName}': mesh {mesh.name} " +
                $"{mesh.vertexCount} verts, {mesh.subMeshCount} submeshes, bounds {mesh.bounds.size}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Runic: loading the rune stone from '{ResourceName}' failed - rune stones use the cloned vanilla stone. {e}");
            // Clears a model that was assigned before a later step threw, so Model then returns
            // null.
            _model = null;
        }
    }

    private static string? Check(GameObject? model)
    {
        if (model == null) return $"no prefab '{ModelName}'";
        var mf = model.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return "no mesh";
        // Exactly three submeshes are required; any other count rejects the model.
        if (mf.sharedMesh.subMeshCount != 3) return $"{mf.sharedMesh.subMeshCount} submeshes, expected 3";
        if (!mf.sharedMesh.isReadable) return "mesh not readable";
        if (model.GetComponent<MeshRenderer>() == null) return "no MeshRenderer";
        var col = model.GetComponent<MeshCollider>();
        if (col == null || col.sharedMesh == null) return "no collider";
        return null;
    }
}
