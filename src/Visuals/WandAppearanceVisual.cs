/*
 * Sits on a generated wand model and sets its renderer's materials to the classic set or the
 * silver-core set, whichever UniversalWandVisualFactory currently selects. It applies the set
 * again each time it is enabled. Its mesh reference tells the factory that the mesh is still in
 * use. When destroyed, it flags itself and asks the factory to free any assets that no model still
 * uses.
 */
using UnityEngine;

namespace UniversalWand.Visuals;

internal sealed class WandAppearanceVisual : MonoBehaviour
{
    [SerializeField] private Mesh _ownedMesh;
    [SerializeField] private MeshRenderer _renderer;
    [SerializeField] private Material[] _classic;
    [SerializeField] private Material[] _silverCore;
    private bool _destroying;

    internal Mesh OwnedMesh => _ownedMesh;
    internal bool IsBeingDestroyed => _destroying;

    internal void Initialize(Mesh mesh, MeshRenderer renderer, Material wood, Material silver, Material core)
    {
        _ownedMesh = mesh;
        _renderer = renderer;
        _classic = new[] { wood, wood, wood };
        _silverCore = new[] { silver, wood, core };
        ApplyAppearance();
    }

    internal void ApplyAppearance()
    {
        if (_destroying || _renderer == null || _silverCore == null || _classic == null) return;
        _renderer.sharedMaterials = UniversalWandVisualFactory.Appearance == WandAppearance.ClassicWood ? _classic : _silverCore;
    }

    private void OnEnable() { ApplyAppearance(); }

    private void OnDestroy()
    {
        _destroying = true;
        UniversalWandVisualFactory.ReleaseUnusedResources();
    }
}
