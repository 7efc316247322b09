/*
 * Builds and animates a one-shot lightning strike at a world point. Play spawns a GameObject
 * carrying this component, cancelling the oldest running effects to stay under a cap. Initialize
 * precomputes jagged bolt polylines, two lights, an impact ring and an optional thunder source.
 * Each frame Update passes the elapsed age to UpdateVisuals, which asks LightningSpellTiming for
 * every bolt's opacity and reveal progress by phase and redraws lines, lights and ring. After the
 * visual lifetime everything is hidden, but the object lingers until the thunder clip has had time
 * to finish, then destroys itself and releases its material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniversalWand.Custom
{
    /// <summary>
    /// Lightning Strike's heaven-to-ground tableau:
    /// purple gathering bolts, a violent blue stroke, red discharge, and a ground ring.
    /// </summary>
    internal sealed class LightningVisuals : MonoBehaviour
    {
        /// <summary>
        /// Local height of the apex where the sky bolts converge and the sky glow sits, measured
        /// above the impact point at the object's origin.
        /// </summary>
        private const float SkyHeight = 300f;
        private const int MaximumLiveEffects = 8;
        /// <summary>
        /// Registry of running effects shared by every instance; Play cancels from index 0, the
        /// earliest added, until there is room for one more.
        /// </summary>
        private static readonly List<LightningVisuals> LiveEffects = new List<LightningVisuals>(MaximumLiveEffects);

        private Material _material;
        private LineRenderer _ring;
        private Light _light;
        private Light _skyLight;
        private AudioSource _thunder;
        /// <summary>
        /// Time.time when Initialize ran; every age passed to UpdateVisuals is measured from it.
        /// </summary>
        private float _started;
        /// <summary>
        /// Age at which Update destroys the object; at least LightningSpellTiming.Lifetime, and
        /// longer when a thunder clip must finish.
        /// </summary>
        private float _cleanupAge;
        /// <summary>
        /// Set the first frame the impact time is reached, so thunder starts only once.
        /// </summary>
        private bool _struck;
        private bool _visualEnded;
        /// <summary>
        /// Makes Update do nothing after Cancel, because Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Unit normal that orients the impact ring; Initialize falls back to world up.
        /// </summary>
        private Vector3 _normal;
        private readonly List<Bolt> _bolts = new List<Bolt>();

        /// <summary>
        /// One precomputed polyline with its base width, color, timing phase and stagger;
        /// RevealProgress caches the last applied reveal, starting at -1 so the first UpdateVisuals
        /// always writes positions.
        /// </summary>
        private sealed class Bolt
        {
            internal LineRenderer Line;
            internal Vector3[] Points;
            internal float Width;
            internal Color Color;
            internal LightningPhase Phase;
            internal float Stagger;
            internal float RevealProgress = -1f;
        }

        /// <summary>
        /// Removing null entries first drops effects already destroyed, since Unity objects compare
        /// equal to null after destruction. If Initialize throws, the new effect cancels itself,
        /// leaving the registry and destroying its object, before the exception propagates.
        /// </summary>
        internal static LightningVisuals Play(Vector3 point, Vector3 normal)
        {
            LiveEffects.RemoveAll(effect => effect == null);
            while (LiveEffects.Count >= MaximumLiveEffects)
                LiveEffects[0].Cancel();

            GameObject go = new GameObject("UniversalWandLightningVisual");
            go.transform.position = point;
            LightningVisuals effect = go.AddComponent<LightningVisuals>();
            LiveEffects.Add(effect);
            try
            {
                effect.Initialize(normal);
            }
            catch
            {
                effect.Cancel();
                throw;
            }

            return effect;
        }

        private void Initialize(Vector3 normal)
        {
            _started = Time.time;
            // Normals with squared length up to 0.01 are replaced by up rather than normalized.
            _normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            // Falls back to the second shader name; if neither is found no material is created and
            // lines get a null shared material.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader != null)
            {
                _material = new Material(shader) { name = "UniversalWandLightningLight" };
                if (_material.HasProperty("_MainTex"))
                    _material.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (_material.HasProperty("_Color"))
                    _material.SetColor("_Color", Color.white);
            }

            // The ground light starts dark; UpdateVisuals ramps it during the gathering circle and
            // flashes it at impact.
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.45f, 0.65f, 1f);
            _light.range = 14f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            GameObject skyLightObject = new GameObject("UniversalWandLightningSkyGlow");
            skyLightObject.transform.SetParent(transform, false);
            skyLightObject.transform.localPosition = new Vector3(0f, SkyHeight, 0f);
            _skyLight = skyLightObject.AddComponent<Light>();
            _skyLight.type = LightType.Point;
            _skyLight.color = new Color(0.65f, 0.15f, 1f);
            _skyLight.range = 18f;
            _skyLight.intensity = 0f;
            _skyLight.shadows = LightShadows.None;

            // Seed comes from the rounded world x and z, so strikes at the same spot produce the
            // same bolt shapes. Multiplication binds before XOR: x = 1, z = 2 gives (17 * 397) ^
            // 58 = 6749 ^ 58 = 6759.
            int seed = Mathf.RoundToInt(transform.position.x * 17f) * 397 ^ Mathf.RoundToInt(transform.position.z * 29f);
            System.Random random = new System.Random(seed);
            Color blue = new Color(0.2f, 0.6f, 1.4f, 1f);
            Color purple = new Color(0.83f, 0.2f, 1.15f, 1f);
            Color red = new Color(1.3f, 0.1f, 0.2f, 1f);
            Vector3 apex = new Vector3(0f, SkyHeight, 0f);

            // Purple gathering in the air, spread around the heaven strike point.
            for (int i = 0; i < 8; i++)
            {
                // Eight bolts at 45 degree steps start 45 to 70 units out and 280 to 320 high and
                // converge on the apex; widths cycle 0.15, 0.185, 0.22 and stagger grows by 0.035
                // per bolt so they appear one after another.
                float angle = i * Mathf.PI / 4f;
                float offset = 45f + (float)random.NextDouble() * 25f;
                Vector3 start = new Vector3(Mathf.Cos(angle) * offset, 280f + (float)random.NextDouble() * 40f, Mathf.Sin(angle) * offset);
                BuildBolt(start, apex, 0.15f + (i % 3) * 0.035f, purple, random, LightningPhase.PurpleGathering, i * 0.035f);
            }

            // The main stroke from the sky down to the ground, with its branches and bright core.
            BuildBolt(apex, Vector3.zero, 0.7f, blue, new System.Random(seed), LightningPhase.BlueStrike);
            // A fresh Random with the same seed as the stroke above, so this narrow bright core
            // gets identical jitter and lies exactly over the wide blue path.
            BuildBolt(apex, Vector3.zero, 0.19f, new Color(1.3f, 1.5f, 1.7f, 1f), new System.Random(seed), LightningPhase.BlueStrike);
            // Two side branches start 3 units off the apex and end just above the ground, drawing
            // from the shared random sequence.
            BuildBolt(new Vector3(3f, SkyHeight, -2f), new Vector3(0f, 3f, 0f), 0.15f, blue, random, LightningPhase.BlueStrike);
            BuildBolt(new Vector3(-3f, SkyHeight, 2f), new Vector3(0f, 1f, 0f), 0.12f, blue, random, LightningPhase.BlueStrike);

            // Red discharge arcs reaching out from the impact point.
            for (int i = 0; i < 7; i++)
            {
                // Seven arcs about 51.4 degrees apart start on a 0.4 radius circle just above
                // ground and end 3 to 7.5 units out at heights 7 to 15; stagger cycles 0, 0.035,
                // 0.07.
                float angle = i * Mathf.PI * 2f / 7f;
                float length = 3f + (float)random.NextDouble() * 4.5f;
                Vector3 start = new Vector3(Mathf.Cos(angle) * 0.4f, 0.12f, Mathf.Sin(angle) * 0.4f);
                Vector3 end = new Vector3(Mathf.Cos(angle) * length, 7f + (float)random.NextDouble() * 8f, Mathf.Sin(angle) * length);
                BuildBolt(start, end, 0.16f, red, random, LightningPhase.RedDischarge, (i % 3) * 0.035f);
            }

            // UpdateVisuals spreads the 49 ring points over 48 equal angle steps, so the last
            // point coincides with the first.
            _ring = CreateLine("ImpactRing", 0.07f, blue, 49);
            _ring.loop = true;
            _thunder = CreateThunder();

            // Keep the effect alive until the thunder clip has played out.
            _cleanupAge = _thunder != null ? Mathf.Max(LightningSpellTiming.Lifetime, LightningSpellTiming.ImpactTime + Mathf.Min(12f, _thunder.clip.length) + 0.1f) : LightningSpellTiming.Lifetime;
            // Applies the age-zero state at once, so lines start with the timing's opacity and
            // reveal instead of their creation values.
            UpdateVisuals(0f);
        }

        private void BuildBolt(Vector3 start, Vector3 end, float width, Color color, System.Random random, LightningPhase phase, float stagger = 0f)
        {
            // About 1.1 points per unit of length, clamped to 5..128: the 300-unit main stroke
            // gives 330, clamped to 128, while a 5-unit arc gives 6.
            int count = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(start, end) * 1.1f), 5, 128);
            LineRenderer line = CreateLine("LightningBranch", width, color, count);
            Vector3[] points = new Vector3[count];
            Vector3 span = end - start;
            // Jitter runs along two axes perpendicular to the bolt; when the bolt is nearly
            // parallel to forward the cross product collapses, so world right is used instead.
            Vector3 side = Vector3.Cross(span.normalized, Vector3.forward).normalized;
            if (side.sqrMagnitude < 0.1f)
                side = Vector3.right;
            Vector3 binormal = Vector3.Cross(span.normalized, side).normalized;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)(count - 1);
                // The sine envelope is zero at both ends, so the endpoints stay exact and jitter
                // peaks mid-bolt; amplitude is 10% of the length capped at 1.4, and each axis
                // offset stays within plus or minus half of it.
                float envelope = Mathf.Sin(t * Mathf.PI);
                float amplitude = Mathf.Min(1.4f, span.magnitude * 0.1f) * envelope;
                Vector3 offset = side * (((float)random.NextDouble() - 0.5f) * amplitude) + binormal * (((float)random.NextDouble() - 0.5f) * amplitude);
                points[i] = Vector3.Lerp(start, end, t) + offset;
            }

            _bolts.Add(new Bolt {
                Line = line,
                Points = points,
                Width = width,
                Color = color,
                Phase = phase,
                Stagger = stagger
            });
        }

        /// <summary>
        /// Children use local space so every line follows the effect's origin, and all share the
        /// one per-effect material.
        /// </summary>
        private LineRenderer CreateLine(string name, float width, Color color, int count)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = _material;
            line.positionCount = count;
            line.widthMultiplier = width;
            line.startColor = color;
            line.endColor = color;
            line.numCapVertices = 2;
            line.numCornerVertices = 1;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Looks up one of two prefabs through ZNetScene, takes the clip of its first AudioSource,
        /// or else the first non-null clip in any ZSFX list. Returns null when the scene, prefab or
        /// clip is missing; then no thunder plays and cleanup uses the visual lifetime alone.
        /// </summary>
        private AudioSource CreateThunder()
        {
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab("sfx_staffthunderblood_thunder") ?? ZNetScene.instance.GetPrefab("sfx_staff_lightning_fire");
            if (prefab == null) return null;

            AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
            AudioClip clip = source != null ? source.clip : null;
            if (clip == null)
            {
                foreach (ZSFX candidate in prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    if (candidate.m_audioClips == null) continue;
                    foreach (AudioClip candidateClip in candidate.m_audioClips)
                    {
                        if (candidateClip != null) { clip = candidateClip; break; }
                    }
                    if (clip != null) break;
                }
            }

            if (clip == null) return null;
            GameObject go = new GameObject("UniversalWandLightningThunder");
            go.transform.SetParent(transform, false);
            AudioSource thunder = go.AddComponent<AudioSource>();
            thunder.playOnAwake = false;
            thunder.clip = clip;
            // Fully 3D sound with linear rolloff: full volume within 8 units, silent beyond 85.
            thunder.spatialBlend = 1f;
            thunder.rolloffMode = AudioRolloffMode.Linear;
            thunder.minDistance = 8f;
            thunder.maxDistance = 85f;
            thunder.volume = source != null ? Mathf.Clamp01(source.volume) : 0.8f;
            if (source != null)
                thunder.outputAudioMixerGroup = source.outputAudioMixerGroup;
            return thunder;
        }

        /// <summary>
        /// Checks run in order: cancelled, past cleanup age, past visual lifetime, otherwise
        /// animate.
        /// </summary>
        private void Update()
        {
            if (_cancelled) return;
            float age = Time.time - _started;
            if (age >= _cleanupAge)
            {
                Destroy(gameObject);
                return;
            }

            // Between the visual lifetime and the cleanup age, lines, ring and lights are switched
            // off once, and the object stays only so thunder can finish.
            if (age >= LightningSpellTiming.Lifetime)
            {
                if (!_visualEnded)
                {
                    _visualEnded = true;
                    foreach (Bolt bolt in _bolts)
                    {
                        if (bolt.Line != null) bolt.Line.enabled = false;
                    }
                    if (_ring != null) _ring.enabled = false;
                    if (_light != null) _light.enabled = false;
                    if (_skyLight != null) _skyLight.enabled = false;
                }
                return;
            }

            UpdateVisuals(age);
        }

        /// <summary>
        /// Deactivating hides the effect this frame even though Destroy is deferred; the later
        /// OnDestroy repeats Remove and ReleaseAssets, which both tolerate running twice.
        /// </summary>
        internal void Cancel()
        {
            _cancelled = true;
            LiveEffects.Remove(this);
            if (_thunder != null) _thunder.Stop();
            gameObject.SetActive(false);
            ReleaseAssets();
            Destroy(gameObject);
        }

        /// <summary>
        /// The flash decays linearly from 1 at impact to 0 after 0.75 s; 0.3 s after impact it is
        /// 0.6, giving a ground light intensity of 8 * 0.36 = 2.88.
        /// </summary>
        private void UpdateVisuals(float age)
        {
            float ageSinceStrike = age - LightningSpellTiming.ImpactTime;
            bool strike = ageSinceStrike >= 0f;
            if (strike && !_struck)
            {
                _struck = true;
                if (_thunder != null) _thunder.Play();
            }
            float flash = strike ? Mathf.Clamp01(1f - ageSinceStrike / 0.75f) : 0f;

            foreach (Bolt bolt in _bolts)
            {
                LineRenderer line = bolt.Line;
                if (line == null) continue;
                float opacity = LightningSpellTiming.Opacity(bolt.Phase, age, bolt.Stagger);
                line.enabled = opacity > 0f;
                if (!line.enabled) continue;
                float revealProgress = LightningSpellTiming.Reveal(bolt.Phase, age, bolt.Stagger);
                if (revealProgress != bolt.RevealProgress)
                {
                    RevealPath(bolt, revealProgress);
                    bolt.RevealProgress = revealProgress;
                }
                // Width runs from 45% at zero opacity to full at opacity 1; opacity 0.5 gives
                // 72.5%.
                line.widthMultiplier = bolt.Width * (0.45f + opacity * 0.55f);
                Color color = bolt.Color;
                color.a = opacity;
                line.startColor = color;
                line.endColor = color;
            }

            if (_light != null)
            {
                // The ground light turns from blue to red 0.22 s after impact; before impact it
                // brightens linearly to 0.35 over CircleDuration.
                _light.color = ageSinceStrike > 0.22f ? new Color(1f, 0.14f, 0.21f) : new Color(0.38f, 0.65f, 1f);
                _light.intensity = strike ? 8f * flash * flash : Mathf.Clamp01(age / LightningSpellTiming.CircleDuration) * 0.35f;
            }
            if (_skyLight != null)
            {
                // Sky glow follows the purple gathering opacity with no stagger, peaking at
                // intensity 2.
                _skyLight.intensity = 2f * LightningSpellTiming.Opacity(LightningPhase.PurpleGathering, age, 0f);
            }
            if (_ring == null) return;

            // Before impact the ring shrinks from 1.9 to 0.9 over CircleDuration; afterwards it
            // expands from 0.9 to LightningSpell.Radius over 0.65 s.
            float radius = strike ? Mathf.Lerp(0.9f, LightningSpell.Radius, Mathf.Clamp01(ageSinceStrike / 0.65f)) : Mathf.Lerp(1.9f, 0.9f, Mathf.Clamp01(age / LightningSpellTiming.CircleDuration));
            // The ring lies in the plane perpendicular to the stored normal, lifted 0.06 along it,
            // with the same collapsed-cross fallback as the bolts.
            Vector3 side = Vector3.Cross(_normal, Vector3.forward).normalized;
            if (side.sqrMagnitude < 0.01f)
                side = Vector3.right;
            Vector3 forward = Vector3.Cross(_normal, side).normalized;
            for (int i = 0; i < _ring.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / (_ring.positionCount - 1);
                _ring.SetPosition(i, _normal * 0.06f + (side * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * radius);
            }
            // Ring alpha holds at 0.5 before impact and then fades as 0.65 times the flash.
            Color ringColor = new Color(0.4f, 0.65f, 1f, strike ? flash * 0.65f : 0.5f);
            _ring.startColor = ringColor;
            _ring.endColor = ringColor;
        }

        // Reveals a bolt point by point from its start, interpolating the last visible segment.
        private static void RevealPath(Bolt bolt, float progress)
        {
            // With 11 points and progress 0.43, exactPoint is 4.3 and complete is 4, so the line
            // gets 6 positions: points 0 to 4 plus one 30% of the way from point 4 to point 5.
            // Progress 1 shows the full path.
            float exactPoint = progress * (bolt.Points.Length - 1);
            int complete = Mathf.FloorToInt(exactPoint);
            if (complete >= bolt.Points.Length - 1)
            {
                bolt.Line.positionCount = bolt.Points.Length;
                bolt.Line.SetPositions(bolt.Points);
                return;
            }

            bolt.Line.positionCount = complete + 2;
            for (int i = 0; i <= complete; i++)
                bolt.Line.SetPosition(i, bolt.Points[i]);
            bolt.Line.SetPosition(complete + 1, Vector3.Lerp(bolt.Points[complete], bolt.Points[complete + 1], exactPoint - complete));
        }

        /// <summary>
        /// Runs on normal expiry or outside destruction, so the registry never keeps counting a
        /// dead effect.
        /// </summary>
        private void OnDestroy()
        {
            LiveEffects.Remove(this);
            ReleaseAssets();
        }

        /// <summary>
        /// Only the material is owned by this component; child lines, lights and audio are
        /// destroyed along with the GameObject.
        /// </summary>
        private void ReleaseAssets()
        {
            if (_material != null)
            {
                Destroy(_material);
                _material = null;
            }
        }
    }
}
