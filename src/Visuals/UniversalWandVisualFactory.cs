/*
 * Replaces a wand prefab's own visuals with a generated three-sided stick mesh and three
 * materials. It also switches every loaded model between an all-wood look and a silver-and-core
 * look. ReplaceVisual measures the original renderers to choose the stick's direction and length,
 * hides those renderers, and attaches a model carrying a WandAppearanceVisual plus a WandTip
 * marker at the far end. Each generated mesh and its materials are kept in OwnedAssets and
 * destroyed once no live WandAppearanceVisual refers to that mesh. Dropped copies get a clone of
 * the prefab's model instead of a new build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UniversalWand.Visuals;

internal static class UniversalWandVisualFactory
{
    /// <summary>
    /// Three sides per ring make the stick a triangular prism, and the end-cap triangles in
    /// BuildMesh assume exactly three.
    /// </summary>
    private const int RadialSegments = 3;
    private sealed class VisualAssets
    {
        internal Mesh Mesh;
        internal Material Wood;
        internal Material Silver;
        internal Material Core;
    }
    internal static WandAppearance Appearance { get; private set; } = WandAppearance.SilverCore;
    private static readonly List<VisualAssets> OwnedAssets = new();
    /// <summary>
    /// RingT gives each ring's position as a fraction of the stick length, and RingRadius gives
    /// that ring's radius, shrinking from base to tip. Both arrays must have the same length.
    /// </summary>
    private static readonly float[] RingT = { 0f, .24f, .52f, .78f, 1f };
    private static readonly float[] RingRadius = { .018f, .017f, .0155f, .0135f, .011f };

    internal static void SetAppearance(WandAppearance appearance)
    {
        // Any value other than ClassicWood falls back to SilverCore.
        Appearance = appearance == WandAppearance.ClassicWood ? WandAppearance.ClassicWood : WandAppearance.SilverCore;
        // FindObjectsOfTypeAll also returns inactive objects, so wands that are currently hidden
        // get the new materials too.
        var models = Resources.FindObjectsOfTypeAll<WandAppearanceVisual>();
        for (var i = 0; i < models.Length; i++)
        {
            if (models[i] != null && !models[i].IsBeingDestroyed) models[i].ApplyAppearance();
        }
        ReleaseUnusedResources(models);
    }

    internal static void ReleaseUnusedResources()
    {
        ReleaseUnusedResources(Resources.FindObjectsOfTypeAll<WandAppearanceVisual>());
    }

    private static void ReleaseUnusedResources(WandAppearanceVisual[] models)
    {
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        for (var i = OwnedAssets.Count - 1; i >= 0; i--)
        {
            var assets = OwnedAssets[i];
            var used = false;
            for (var j = 0; j < models.Length; j++)
            {
                var model = models[j];
                // Models flagged as being destroyed do not count, so the call from a model's
                // OnDestroy can free that model's own assets.
                if (model != null && !model.IsBeingDestroyed && model.OwnedMesh == assets.Mesh)
                {
                    used = true;
                    break;
                }
            }
            if (used) continue;
            if (assets.Mesh != null) Object.Destroy(assets.Mesh);
            if (assets.Wood != null) Object.Destroy(assets.Wood);
            if (assets.Silver != null) Object.Destroy(assets.Silver);
            if (assets.Core != null) Object.Destroy(assets.Core);
            OwnedAssets.RemoveAt(i);
        }
    }

    internal static void ReplaceVisual(GameObject prefab, System.Action<string> logWarning)
    {
        if (prefab == null) return;
        // The model goes under the prefab's "attach" child when there is one, otherwise under the
        // root.
        var attach = prefab.transform.Find("attach") ?? prefab.transform;
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        // The source material and the measurements are read from the original renderers while
        // those are still enabled, before HideOriginalVisual turns them off.
        var source = FindSourceMaterial(renderers);
        var geometry = Measure(renderers, attach);
        HideOriginalVisual(prefab);
        var model = new GameObject("UniversalWandModel");
        model.transform.SetParent(attach, false);
        var filter = model.AddComponent<MeshFilter>();
        var renderer = model.AddComponent<MeshRenderer>();
        // The mesh starts at the attach origin and runs along the measured direction. A material
        // is null only when there is no source material and no Standard shader.
        var assets = new VisualAssets
        {
            Mesh = BuildMesh(Vector3.zero, geometry.Direction, geometry.Length),
            Wood = CreateMaterial(source, logWarning),
            Silver = CreateAccentMaterial(source, false, logWarning),
            Core = CreateAccentMaterial(source, true, logWarning)
        };
        OwnedAssets.Add(assets);
        filter.sharedMesh = assets.Mesh;
        // Initialize applies the current appearance at once.
        model.AddComponent<WandAppearanceVisual>().Initialize(assets.Mesh, renderer, assets.Wood, assets.Silver, assets.Core);

        var tip = new GameObject("WandTip");
        tip.transform.SetParent(model.transform, false);
        // The tip marker sits at the stick's far end; WandFeedback looks for it there to place its
        // flash.
        tip.transform.localPosition = geometry.Direction * geometry.Length;
    }

    internal static void RestoreDropVisual(GameObject drop, GameObject wandPrefab)
    {
        if (drop == null || wandPrefab == null) return;
        // Checks both places where ReplaceVisual may have put the model: under "attach" or
        // directly under the root.
        var prefabModel = wandPrefab.transform.Find("attach/UniversalWandModel") ?? wandPrefab.transform.Find("UniversalWandModel");
        var attach = drop.transform.Find("attach") ?? drop.transform;
        // Returns early if the drop already has a model, so repeated calls do not stack clones.
        if (prefabModel == null || attach.Find("UniversalWandModel") != null) return;
        HideOriginalVisual(drop);
        // The clone shares the prefab model's mesh and materials, and its WandAppearanceVisual
        // carries the same serialized references. That keeps the mesh counted as in use while the
        // drop exists.
        var clone = Object.Instantiate(prefabModel.gameObject, attach, false);
        clone.name = "UniversalWandModel";
    }

    private static void HideOriginalVisual(GameObject item)
    {
        // Disables every renderer, including those under inactive children, and stops particle
        // systems from replaying when they wake.
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var particles in item.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.playOnAwake = false;
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    private static Material FindSourceMaterial(Renderer[] renderers)
    {
        for (var i = 0; i < renderers.Length; i++)
        {
            // Takes the first renderer that has a shared material, or returns null if none has
            // one.
            var material = renderers[i].sharedMaterial;
            if (material != null) return material;
        }
        return null;
    }

    private static Material CreateMaterial(Material source, System.Action<string> logWarning)
    {
        Material material;
        // Copying the source keeps its shader; the texture, colour and surface values are
        // overwritten below.
        if (source != null) material = new Material(source);
        else
        {
            var shader = Shader.Find("Standard");
            if (shader == null)
            {
                logWarning?.Invoke("No compatible shader was found for the procedural wand visual.");
                return null;
            }
            material = new Material(shader);
        }
        material.name = "UniversalWandWood";
        var wood = new Color(.34f, .13f, .045f, 1f);
        // Each property is set only when the shader has it, so the same code works with either the
        // _Color/_MainTex or the _BaseColor/_BaseMap naming. A white base texture and a cleared
        // normal map leave a flat wood colour.
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
        if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
        if (material.HasProperty("_Color")) material.SetColor("_Color", wood);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", wood);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .08f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .08f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        return material;
    }

    private static Material CreateAccentMaterial(Material source, bool isCore, System.Action<string> logWarning)
    {
        // Never copy a source wood texture or preseeded emissive map into silver/core.
        var standard = Shader.Find("Standard");
        // Falls back to a wood-material copy only when Standard is missing; a null result then
        // means no shader was available.
        var material = standard != null ? new Material(standard) : CreateMaterial(source, logWarning);
        if (material == null) return null;
        material.name = isCore ? "UniversalWandBlackCore" : "UniversalWandSilver";
        var colour = isCore ? new Color(.075f, .018f, .13f, 1f) : new Color(.72f, .76f, .82f, 1f);
        var emission = isCore ? new Color(.16f, .025f, .30f, 1f) : Color.black;
        if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colour);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", isCore ? 0f : 1f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", isCore ? .22f : .78f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", isCore ? .22f : .78f);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", emission);
        // Only the core gets the emission keyword, so only the core shows its emission colour.
        if (isCore) material.EnableKeyword("_EMISSION");
        else material.DisableKeyword("_EMISSION");
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return material;
    }

    private struct Geometry { internal Vector3 Direction; internal float Length; }
    /// <summary>
    /// Takes the eight bounding-box corners of every mesh or skinned renderer, converts them into
    /// attach space, and combines them into one box. The longest side of that box becomes the
    /// stick's axis.
    /// </summary>
    private static Geometry Measure(Renderer[] renderers, Transform attach)
    {
        var points = new List<Vector3>();
        for (var r = 0; r < renderers.Length; r++)
        {
            // Particle/effect bounds may be enormous; wand geometry comes only from geometry renderers.
            if (!(renderers[r] is MeshRenderer || renderers[r] is SkinnedMeshRenderer)) continue;
            var bounds = renderers[r].bounds;
            var min = bounds.min; var max = bounds.max;
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner choose min or max for x, y and z, which covers all
                // eight corners.
                var world = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z);
                points.Add(attach.InverseTransformPoint(world));
            }
        }
        // With no mesh renderers, the stick points up and has length .41.
        if (points.Count == 0) return new Geometry { Direction = Vector3.up, Length = .41f };
        var localMin = points[0]; var localMax = points[0];
        for (var i = 1; i < points.Count; i++) { localMin = Vector3.Min(localMin, points[i]); localMax = Vector3.Max(localMax, points[i]); }
        var size = localMax - localMin;
        // On equal sizes, x wins over y, and y wins over z.
        var axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        var centre = (localMin + localMax) * .5f;
        var axisDirection = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        var low = axis == 0 ? localMin.x : axis == 1 ? localMin.y : localMin.z;
        var high = axis == 0 ? localMax.x : axis == 1 ? localMax.y : localMax.z;
        var pLow = centre; var pHigh = centre;
        if (axis == 0) { pLow.x = low; pHigh.x = high; }
        else if (axis == 1) { pLow.y = low; pHigh.y = high; }
        else { pLow.z = low; pHigh.z = high; }
        // The stick points toward whichever end of the box lies farther from the attach origin,
        // and toward the high end on a tie. Example: a box spanning y from -.1 to .6 points up.
        var useHigh = pLow.sqrMagnitude <= pHigh.sqrMagnitude;
        // The raw length is scaled by .34 and clamped to between .34 and .525. A 1.2-unit box
        // gives .408, and anything up to 1.0 gets the .34 minimum.
        var length = Mathf.Max(.55f, high - low);
        return new Geometry { Direction = useHigh ? axisDirection : -axisDirection, Length = Mathf.Clamp(length * .34f, .34f, .525f) };
    }

    /// <summary>
    /// Builds a tapered triangular prism along direction and splits its faces into silver, wood and
    /// core submeshes.
    /// </summary>
    private static Mesh BuildMesh(Vector3 origin, Vector3 direction, float length)
    {
        direction.Normalize();
        // side and up form a frame at right angles to the stick; when direction is nearly
        // vertical, right replaces up as the reference axis.
        var side = Vector3.Cross(direction, Vector3.up);
        if (side.sqrMagnitude < .001f) side = Vector3.Cross(direction, Vector3.right);
        side.Normalize();
        var up = Vector3.Cross(direction, side).normalized;
        var vertices = new Vector3[RingT.Length * RadialSegments];
        // Silver + wood + core submeshes share one continuous exact triangular prism.
        var triangles = new int[(RingT.Length - 1) * RadialSegments * 6 + (RadialSegments * 2)];
        for (var r = 0; r < RingT.Length; r++)
        {
            var centre = origin + direction * (RingT[r] * length);
            for (var s = 0; s < RadialSegments; s++)
            {
                var angle = s * Mathf.PI * 2f / RadialSegments;
                // A small per-vertex wobble of up to 1.8% keeps the rings from being perfectly
                // regular.
                var irregularity = 1f + Mathf.Sin(s * 1.91f + r * .83f) * .018f;
                vertices[r * RadialSegments + s] = centre + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * RingRadius[r] * irregularity;
            }
        }
        var t = 0;
        for (var r = 0; r < RingT.Length - 1; r++)
        {
            for (var s = 0; s < RadialSegments; s++)
            {
                var next = (s + 1) % RadialSegments;
                var b0 = r * RadialSegments + s;
                var b1 = r * RadialSegments + next;
                var t0 = (r + 1) * RadialSegments + s;
                var t1 = (r + 1) * RadialSegments + next;
                // Each side face of a segment is a quad split into two triangles.
                triangles[t++] = b0; triangles[t++] = b1; triangles[t++] = t0;
                triangles[t++] = b1; triangles[t++] = t1; triangles[t++] = t0;
            }
        }
        // The end caps close the base ring and the top ring with opposite winding, since the two
        // caps face opposite ways.
        triangles[t++] = 0; triangles[t++] = 2; triangles[t++] = 1;
        var topRing = (RingT.Length - 1) * RadialSegments;
        triangles[t++] = topRing; triangles[t++] = topRing + 1; triangles[t++] = topRing + 2;
        var faceVertices = new Vector3[triangles.Length];
        var faceTriangles = new int[triangles.Length];
        // Every triangle gets its own three vertices, so RecalculateNormals gives flat, faceted
        // shading instead of smoothing across edges.
        for (var i = 0; i < triangles.Length; i++) { faceVertices[i] = vertices[triangles[i]]; faceTriangles[i] = i; }
        var mesh = new Mesh { name = "UniversalWandTriangularStick" };
        mesh.vertices = faceVertices;
        mesh.triangles = faceTriangles;
        // With five rings there are four segments of 18 indices each, followed by the base cap and
        // then the top cap. Silver takes segment 0 plus the base cap, wood takes segments 1 and 2,
        // and core takes segment 3 plus the top cap. This split assumes exactly five rings.
        var sideCount = RadialSegments * 6;
        var topTriangleStart = (RingT.Length - 1) * sideCount;
        var silverTriangles = new int[sideCount + 3];
        var woodTriangles = new int[2 * sideCount];
        var coreTriangles = new int[sideCount + 3];
        System.Array.Copy(faceTriangles, 0, silverTriangles, 0, sideCount);
        System.Array.Copy(faceTriangles, topTriangleStart, silverTriangles, sideCount, 3);
        System.Array.Copy(faceTriangles, sideCount, woodTriangles, 0, 2 * sideCount);
        System.Array.Copy(faceTriangles, 3 * sideCount, coreTriangles, 0, sideCount);
        System.Array.Copy(faceTriangles, topTriangleStart + 3, coreTriangles, sideCount, 3);
        mesh.subMeshCount = 3;
        mesh.SetTriangles(silverTriangles, 0);
        mesh.SetTriangles(woodTriangles, 1);
        mesh.SetTriangles(coreTriangles, 2);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
