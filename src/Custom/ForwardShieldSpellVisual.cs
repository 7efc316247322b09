/*
 * Create builds a world-space forcefield for one caster. Build generates a flat ellipse mesh and a
 * looping rim line in local space, and Follow places the object at the caster's centre, pushed out
 * along their facing and turned to face that way. LateUpdate repeats Follow every frame and fades
 * the brightness boost that Pulse sets. It destroys the object once the caster is gone or dead or
 * the expiry time passes. The mesh and both materials are created per instance and released in
 * OnDestroy.
 */
using UnityEngine;

namespace UniversalWand.Custom;

/// <summary>
/// In-front forcefield: a dim, double-sided blue elliptical panel with a
/// glowing rim. The panel faces along the caster's facing and follows the
/// caster until it expires.
/// </summary>
internal sealed class ForwardShieldSpellVisual : MonoBehaviour
{
    private Player _caster;
    /// <summary>
    /// Absolute Time.time deadline, fixed at creation and compared in LateUpdate.
    /// </summary>
    private float _expires;
    /// <summary>
    /// Extra surface alpha on top of the base 0.13, decaying by one unit per second of frame time.
    /// </summary>
    private float _pulse;
    private Material _surfaceMaterial;
    private Material _rimMaterial;
    private Mesh _mesh;

    internal int CastId { get; private set; }

    internal static ForwardShieldSpellVisual Create(
        Player caster,
        float duration,
        int castId)
    {
        GameObject obj = new("UniversalWandForwardShield");
        ForwardShieldSpellVisual visual =
            obj.AddComponent<ForwardShieldSpellVisual>();

        visual._caster = caster;
        visual._expires = Time.time + duration;
        visual.CastId = castId;

        // Build runs before Follow so the components exist when the object is placed. Follow runs
        // here so the shield starts in front of the caster instead of at the world origin until
        // the first LateUpdate.
        visual.Build();
        visual.Follow();

        return visual;
    }

    internal void Pulse()
    {
        // Assigns rather than adds, so repeated pulses reset the boost instead of stacking.
        // Surface alpha jumps from 0.13 to 0.33 and returns to 0.13 over 0.2 seconds.
        _pulse = 0.20f;
    }

    /// <summary>
    /// A 16-sided ellipse (1.2 wide, 1.35 high radius) with triangles in both
    /// windings, outlined by a looping rim line.
    /// </summary>
    private void Build()
    {
        const int sideCount = 16;
        const float radiusX = ForwardShieldSpellMath.HalfWidth;
        const float radiusY = ForwardShieldSpellMath.HalfHeight;

        // Index 0 is left at zero as the fan centre; indices 1 to 16 hold the ring.
        Vector3[] vertices = new Vector3[sideCount + 1];
        int[] triangles = new int[sideCount * 2 * 3];
        Vector3[] rim = new Vector3[sideCount];

        for (int i = 0; i < sideCount; i++)
        {
            float angle = i * 2f * Mathf.PI / sideCount;
            Vector3 point = new(
                Mathf.Cos(angle) * radiusX,
                Mathf.Sin(angle) * radiusY,
                0f);
            vertices[i + 1] = point;
            rim[i] = point;
            int a = i + 1;
            // Wraps the last segment back to the first ring vertex: for i = 15, a = 16 and b = (16
            // % 16) + 1 = 1.
            int b = (i + 1) % sideCount + 1;

            // Each segment gets two triangles with opposite winding, so the panel has faces for
            // both sides regardless of culling.
            triangles[i * 6] = 0;
            triangles[(i * 6) + 1] = a;
            triangles[(i * 6) + 2] = b;
            triangles[(i * 6) + 3] = 0;
            triangles[(i * 6) + 4] = b;
            triangles[(i * 6) + 5] = a;
        }

        _mesh = new Mesh
        {
            name = "UniversalWandForwardShieldPanel"
        };
        _mesh.vertices = vertices;
        _mesh.triangles = triangles;

        // Every normal points along local -Z, which after LookRotation faces back toward the
        // caster.
        Vector3[] normals = new Vector3[vertices.Length];
        for (int i = 0; i < normals.Length; i++)
            normals[i] = Vector3.back;
        _mesh.normals = normals;
        _mesh.RecalculateBounds();

        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _surfaceMaterial = Material(new Color(0.10f, 0.45f, 1f, 0.13f));
        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _surfaceMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        LineRenderer rimLine = gameObject.AddComponent<LineRenderer>();
        // Local-space positions let the rim move with the transform, and they match the mesh ring
        // exactly.
        rimLine.useWorldSpace = false;
        rimLine.loop = true;
        rimLine.positionCount = sideCount;
        rimLine.SetPositions(rim);
        rimLine.startWidth = rimLine.endWidth = 0.035f;
        rimLine.startColor = rimLine.endColor = Color.white;
        _rimMaterial = Material(new Color(0.18f, 0.65f, 1f, 0.72f));
        rimLine.sharedMaterial = _rimMaterial;
        rimLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rimLine.receiveShadows = false;
    }

    /// <summary>
    /// Builds a transparent, double-sided material, preferring Sprites/Default
    /// and falling back to Standard. Blend, depth, culling and queue state is
    /// set explicitly.
    /// </summary>
    private static Material Material(Color colour)
    {
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
        if (shader == null)
            return null;

        Material material = new(shader)
        {
            name = "UniversalWandForwardShieldBlue"
        };
        material.color = colour;

        // Each guarded setting applies only when the found shader exposes that property, so one
        // setup serves both shaders.
        if (material.HasProperty("_Mode"))
            material.SetFloat("_Mode", 3f); // Transparent
        if (material.HasProperty("_SrcBlend"))
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend"))
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_ZWrite"))
            material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_Cull"))
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (material.HasProperty("_Glossiness"))
            material.SetFloat("_Glossiness", 0f);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        if (material.HasProperty("_EmissionColor"))
        {
            // Emission is 30% of the tint at full alpha; the surface colour (0.10, 0.45, 1) gives
            // (0.03, 0.135, 0.3).
            material.SetColor(
                "_EmissionColor",
                new Color(colour.r * 0.3f, colour.g * 0.3f, colour.b * 0.3f, 1f));
            material.EnableKeyword("_EMISSION");
        }
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return material;
    }

    private void LateUpdate()
    {
        // Checked before Follow, so an expired shield is removed without a final reposition.
        if (_caster == null || _caster.IsDead() || Time.time >= _expires)
        {
            Destroy(gameObject);
            return;
        }

        Follow();
        _pulse = Mathf.Max(0f, _pulse - Time.deltaTime);
        if (_surfaceMaterial != null)
            _surfaceMaterial.color = new Color(0.10f, 0.45f, 1f, 0.13f + _pulse);
    }

    private void Follow()
    {
        if (_caster == null)
            return;

        Vector3 facing = ForwardShieldSpell.Facing(_caster);
        Vector3 center = _caster.GetCenterPoint();
        transform.position = center + (facing * ForwardShieldSpellMath.FrontOffset);
        transform.rotation = Quaternion.LookRotation(facing);
    }

    private void OnDestroy()
    {
        // Meshes and materials made with new are not released with their GameObject, so each is
        // destroyed here.
        if (_mesh != null)
            Destroy(_mesh);
        if (_surfaceMaterial != null)
            Destroy(_surfaceMaterial);
        if (_rimMaterial != null)
            Destroy(_rimMaterial);
    }
}
