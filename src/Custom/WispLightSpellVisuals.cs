using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace UniversalWand.Custom
{
    // A single client-only wisp owns the deliberately tiny light, writable additive
    // particle renderer and individual flight state for the cast.
    internal sealed class WispLightSpellVisuals : IDisposable
    {
        internal const float CastLifetime = 30f;
        /// <summary>
        /// A passive wisp must be refreshed through SetPassive within this many seconds, or Tick
        /// removes it.
        /// </summary>
        private const float PassiveLease = 2.5f;
        // A small cap keeps a smaller distribution's particle systems bounded if a peer
        // repeatedly releases new casts before one fade has elapsed.
        private const int MaximumCastLights = 64;
        private readonly List<Wisp> _lights = new List<Wisp>();
        private readonly Dictionary<long, Wisp> _passive = new Dictionary<long, Wisp>();
        private Material _material;
        private Texture2D _texture;
        private int _worldMask;

        /// <summary>
        /// Keeps at most one passive wisp per owner. A call with enabled true moves it and renews
        /// its lease; a call with enabled false destroys it.
        /// </summary>
        internal void SetPassive(
            long owner,
            Vector3 tipPosition,
            bool enabled,
            Transform follow = null)
        {
            if (_passive.TryGetValue(owner, out Wisp wisp))
            {
                if (!enabled)
                {
                    Destroy(wisp);
                    _passive.Remove(owner);
                    return;
                }
                // A Root destroyed elsewhere compares equal to null in Unity. The stale entry is
                // dropped and a fresh wisp is created below.
                if (wisp.Root != null)
                {
                    wisp.Root.transform.position = tipPosition;
                    wisp.Lease = PassiveLease;
                    wisp.Follow = follow;
                    return;
                }
                _passive.Remove(owner);
            }
            // Headless processes create no visuals, but disabling above still removes an existing
            // entry.
            if (!enabled || GUIManager.IsHeadless()) return;
            wisp = Create(tipPosition, passive: true);
            wisp.Lease = PassiveLease;
            wisp.Owner = owner;
            wisp.Follow = follow;
            _passive.Add(owner, wisp);
        }

        /// <param name="owner">
        /// Stable owner (a per-participant hash) so this participant's own wisps can be capped
        /// without touching any other participant's visuals.
        /// </param>
        internal void Spawn(long owner, Vector3 origin, Vector3 direction, bool stationary)
        {
            if (GUIManager.IsHeadless()) return;
            // The global cap evicts index 0, the oldest cast of any owner, since casts are
            // appended in spawn order.
            if (_lights.Count >= MaximumCastLights)
            {
                Destroy(_lights[0]);
                _lights.RemoveAt(0);
            }
            // Counted after any global eviction, so both caps can remove a wisp in the same call.
            int owned = 0;
            int oldest = -1;
            for (int i = 0; i < _lights.Count; i++)
            {
                if (_lights[i].Owner != owner) continue;
                if (oldest < 0) oldest = i;
                owned++;
            }
            // Each owner keeps at most 12 cast wisps. The 13th evicts that owner's oldest one
            // without touching other owners.
            if (owned >= 12 && oldest >= 0)
            {
                Destroy(_lights[oldest]);
                _lights.RemoveAt(oldest);
            }
            Wisp wisp = Create(origin, passive: false);
            wisp.Owner = owner;
            // A zero direction marks the wisp as stationary; MoveThrown then leaves it in place.
            wisp.ThrowDirection = stationary ? Vector3.zero : direction.normalized;
            _lights.Add(wisp);
        }

        internal void Tick(float deltaTime)
        {
            // A zero or negative step advances neither ages nor leases.
            if (deltaTime <= 0f) return;
            // Walks backwards so RemoveAt does not shift entries that are still unvisited.
            for (int i = _lights.Count - 1; i >= 0; i--)
            {
                Wisp wisp = _lights[i];
                wisp.Age += deltaTime;
                if (wisp.Root == null || wisp.Age >= CastLifetime)
                {
                    Destroy(wisp);
                    _lights.RemoveAt(i);
                    continue;
                }
                MoveThrown(wisp, deltaTime);
                // Full brightness until the last 0.75 s. At age 29.625 the fade is (30 − 29.625) /
                // 0.75 = 0.5.
                UpdateBrightness(wisp, Mathf.Clamp01((CastLifetime - wisp.Age) / 0.75f));
            }
            // On a dedicated server there are no wisps to tick and this runs once per frame;
            // skip the per-frame list allocation until a passive wisp has actually expired.
            List<long> expired = null;
            // A dictionary cannot be modified while it is enumerated, so expired keys are removed
            // after the loop.
            foreach (var pair in _passive)
            {
                Wisp wisp = pair.Value;
                wisp.Age += deltaTime;
                wisp.Lease -= deltaTime;
                if (wisp.Root == null || wisp.Lease <= 0f)
                {
                    Destroy(wisp);
                    (expired ?? (expired = new List<long>())).Add(pair.Key);
                    continue;
                }
                if (wisp.Follow != null) wisp.Root.transform.position = wisp.Follow.position;
                UpdateBrightness(wisp, 1f);
            }
            if (expired != null)
                foreach (long owner in expired) _passive.Remove(owner);
        }

        private void MoveThrown(Wisp wisp, float deltaTime)
        {
            if (wisp.ThrowDirection.sqrMagnitude < 0.0001f) return;
            // Age was already advanced in Tick. The difference of cumulative distances makes the
            // path follow DistanceAt however the frames are split.
            float distance = WispLightSpellMotion.DistanceAt(wisp.Age) -
                WispLightSpellMotion.DistanceAt(wisp.Age - deltaTime);
            Vector3 delta = wisp.ThrowDirection * distance;
            float length = delta.magnitude;
            Vector3 position = wisp.Root.transform.position;
            // Treat the drawn Lumos tip as recoverable: an orb that would enter terrain or
            // solid scenery is kept on the near side instead of travelling through it.
            if (_worldMask != 0 && length > 0.0001f &&
                Physics.SphereCast(
                    position,
                    0.045f,
                    delta / length,
                    out RaycastHit hit,
                    length + 0.015f,
                    _worldMask,
                    QueryTriggerInteraction.Ignore))
            {
                // A 0.055 offset is larger than the 0.045 probe radius, so the next cast does not
                // start inside the surface. Clearing the direction stops all further flight.
                wisp.Root.transform.position = hit.point + hit.normal * 0.055f;
                wisp.ThrowDirection = Vector3.zero;
                return;
            }
            wisp.Root.transform.position = position + delta;
        }

        private static void UpdateBrightness(Wisp wisp, float fade)
        {
            // A subtle, high-frequency flicker — kept small so it reads as a glow, not a strobe.
            if (wisp.Lamp != null)
            {
                // The two sines keep the factor between about 0.91 and 1.09.
                float flicker = 1f + Mathf.Sin(wisp.Age * 3.1f) * 0.065f + Mathf.Sin(wisp.Age * 7.7f) * 0.025f;
                wisp.Lamp.intensity = (wisp.Passive ? 1.55f : 1.8f) * flicker * fade;
            }
        }

        private Wisp Create(Vector3 position, bool passive)
        {
            EnsureMaterial();
            // DontSave keeps the object out of scene saves.
            var root = new GameObject(passive ? "UniversalWandTipWisp" : "UniversalWandCastWisp")
            {
                hideFlags = HideFlags.DontSave
            };
            root.transform.position = position;
            var lamp = root.AddComponent<Light>();
            lamp.type = LightType.Point;
            // A pale blue-white that reads as a Lumos source, distinct from any directional fire.
            lamp.color = new Color(0.5f, 0.84f, 1f, 1f);
            lamp.range = passive ? 11f : 13f;
            lamp.intensity = passive ? 1.55f : 1.8f;
            // Sub-second fades make hard-edged point-light shadows flicker and pop; the cast light is
            // a short-lived glow, so it is intentionally shadowless (also cheaper on every client).
            lamp.shadows = LightShadows.None;
            // With no shader found, the wisp still gives light but has no particles.
            if (_material != null)
            {
                // A broad, very nearly transparent glow around the point gives the "soft" halo.
                AddParticles(root.transform, "SoftGlow", glow: true);
                // A few tiny motes convey magic without obscuring the character.
                AddParticles(root.transform, "WispMotes", glow: false);
            }
            return new Wisp { Root = root, Lamp = lamp, Passive = passive };
        }

        private void AddParticles(Transform parent, string name, bool glow)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            ParticleSystem system = child.AddComponent<ParticleSystem>();
            // The system is configured while stopped and cleared, then started once at the end
            // with Play.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // The glow is broad and dim; the motes are small and bright. Together they are still
            // a much more modest light source than a torch or campfire.
            main.startLifetime = glow ? 0.42f : 0.9f;
            main.startSpeed = glow ? 0.015f : 0.1f;
            main.startSize = glow ? 0.33f : 0.065f;
            main.startColor = glow
                ? new Color(0.36f, 0.77f, 1f, 0.52f)
                : new Color(0.8f, 0.98f, 1f, 0.86f);
            // Smaller caps reduce the fill cost of a confined additive light point.
            main.maxParticles = glow ? 8 : 24;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = glow ? 12f : 16f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = glow ? 0.023f : 0.09f;
            ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to 1 over the first 16% of a particle's life and falls back to 0
            // at the end, so particles neither pop in nor out.
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.16f),
                    new GradientAlphaKey(0.7f, 0.65f),
                    new GradientAlphaKey(0f, 1f)
                });
            fade.color = gradient;
            ParticleSystemRenderer renderer = child.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play(true);
        }

        private void EnsureMaterial()
        {
            if (_material != null) return;
            // Include terrain explicitly: in some Valheim terrain configurations the terrain is not
            // represented by a TerrainCollider, which left wisps drifting through ground/structures.
            _worldMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            // Additive legacy particle shader first, with widely available fallbacks.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ??
                            Shader.Find("Particles/Standard Unlit") ??
                            Shader.Find("Sprites/Default");
            if (shader == null) return;
            _texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "UniversalWandSoftWispTexture",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Maps each pixel to −1..1 from the texture centre. Alpha is (1 − r²)³: 1 at
                    // the centre and 0 at and beyond the unit radius, which clamps the corners to
                    // 0.
                    float dx = (x - 15.5f) / 15.5f, dy = (y - 15.5f) / 15.5f;
                    float alpha = Mathf.Clamp01(1f - (dx * dx + dy * dy));
                    alpha = alpha * alpha * alpha;
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, alpha);
                }
            _texture.SetPixels(pixels);
            // No mipmaps. Passing true frees the CPU copy, so the pixels cannot be read or
            // rewritten afterwards.
            _texture.Apply(false, true);
            _material = new Material(shader)
            {
                name = "UniversalWandSoftWispMaterial",
                hideFlags = HideFlags.DontSave,
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent
            };
            _material.mainTexture = _texture;
            // Each fallback shader exposes different properties, so every write is guarded with
            // HasProperty.
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", Color.white);
            // Additive alpha blending (SrcAlpha, One) for the visible emission.
            if (_material.HasProperty("_Mode")) _material.SetFloat("_Mode", 2f); // Fade
            if (_material.HasProperty("_SrcBlend")) _material.SetFloat("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (_material.HasProperty("_DstBlend")) _material.SetFloat("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (_material.HasProperty("_ZWrite")) _material.SetFloat("_ZWrite", 0f);
            _material.SetOverrideTag("RenderType", "Transparent");
            _material.EnableKeyword("_ALPHABLEND_ON");
        }

        private static void Destroy(Wisp wisp)
        {
            if (wisp.Root != null)
            {
                // Object.Destroy is deferred to the end of the frame; deactivating hides the wisp
                // at once.
                wisp.Root.SetActive(false);
                UnityEngine.Object.Destroy(wisp.Root);
            }
        }

        internal void Clear()
        {
            foreach (Wisp wisp in _lights) Destroy(wisp);
            _lights.Clear();
            foreach (Wisp wisp in _passive.Values) Destroy(wisp);
            _passive.Clear();
        }

        /// <summary>
        /// Material and texture are shared by all wisps, so they are destroyed only after every
        /// wisp is gone.
        /// </summary>
        public void Dispose()
        {
            Clear();
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _material = null;
            _texture = null;
        }

        /// <summary>
        /// Age drives flight and fade for cast wisps. Lease is used only for passive wisps.
        /// </summary>
        private sealed class Wisp
        {
            internal GameObject Root;
            internal Light Lamp;
            internal float Age;
            internal float Lease;
            internal Vector3 ThrowDirection;
            internal bool Passive;
            internal long Owner;
            internal Transform Follow;
        }
    }
}
