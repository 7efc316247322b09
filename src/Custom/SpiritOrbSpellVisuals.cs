/*
 * Builds the spirit orb's visuals: a glowing projectile with a core mesh, a light, a trail and
 * looping sparkles, and a one-shot impact burst. It also plays the cast sound through a
 * SpiritOrbSpellAudio it owns. EnsureAssets creates the materials and core mesh lazily on the
 * first projectile or impact, and every object built afterwards shares them. Dispose destroys the
 * shared assets and the audio, and a later create call builds fresh ones because each asset is
 * recreated when null.
 */
namespace UniversalWand.Custom
{
    internal sealed class SpiritOrbSpellVisuals : System.IDisposable
    {
        private readonly SpiritOrbSpellAudio _audio = new SpiritOrbSpellAudio();
        private UnityEngine.Material _coreMaterial;
        private UnityEngine.Material _particleMaterial;
        private UnityEngine.Mesh _coreMesh;

        internal void PlayCastSound(UnityEngine.Vector3 origin)
        {
            // Audio exceptions are logged as warnings and swallowed, so they do not propagate to
            // the caller.
            try { _audio.Play(origin); }
            catch (System.Exception exception) { UnityEngine.Debug.LogWarning("Universal Wand Spirit Orb audio: " + exception.Message); }
        }

        internal UnityEngine.GameObject CreateProjectile(
            UnityEngine.Vector3 origin,
            UnityEngine.Vector3 direction)
        {
            EnsureAssets();
            UnityEngine.GameObject root = new UnityEngine.GameObject("UniversalWandSpiritOrb");
            // The root stays inactive while its components are added and configured, and is
            // activated once it is complete.
            root.SetActive(false);
            root.transform.position = origin;
            // The root faces along direction, so its local forward is the travel direction.
            root.transform.rotation = UnityEngine.Quaternion.LookRotation(direction);

            UnityEngine.GameObject core = new UnityEngine.GameObject("SpiritCore");
            core.transform.SetParent(root.transform, false);
            // The core mesh spans ±1 on each axis, so this scale makes an orb about 0.19 units
            // across.
            core.transform.localScale = UnityEngine.Vector3.one * 0.095f;
            UnityEngine.MeshFilter meshFilter = core.AddComponent<UnityEngine.MeshFilter>();
            meshFilter.sharedMesh = _coreMesh;
            UnityEngine.MeshRenderer meshRenderer = core.AddComponent<UnityEngine.MeshRenderer>();
            meshRenderer.sharedMaterial = _coreMaterial;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;

            // A small blue point light with no shadows, on the root so it moves with the
            // projectile.
            UnityEngine.Light light = root.AddComponent<UnityEngine.Light>();
            light.color = new UnityEngine.Color(0.45f, 0.78f, 1f);
            light.range = 2f;
            light.intensity = 1.4f;
            light.shadows = UnityEngine.LightShadows.None;

            // A short trail holding 0.16 s of history. It tapers from 0.16 to 0.012 wide and fades
            // from blue to transparent violet.
            UnityEngine.TrailRenderer trail = root.AddComponent<UnityEngine.TrailRenderer>();
            trail.sharedMaterial = _particleMaterial;
            trail.time = 0.16f;
            trail.startWidth = 0.16f;
            trail.endWidth = 0.012f;
            trail.minVertexDistance = 0.08f;
            trail.startColor = new UnityEngine.Color(0.45f, 0.86f, 1f, 0.8f);
            trail.endColor = new UnityEngine.Color(0.63f, 0.33f, 1f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;

            // playOnAwake is off, so the sparkles are started explicitly after activation.
            UnityEngine.ParticleSystem sparkles = AddParticles(root, false);
            root.SetActive(true);
            sparkles.Play();
            // The projectile root is not scheduled for destruction here; the caller owns its
            // lifetime.
            return root;
        }

        internal UnityEngine.GameObject CreateImpact(UnityEngine.Vector3 point)
        {
            EnsureAssets();
            UnityEngine.GameObject root = new UnityEngine.GameObject("UniversalWandSpiritOrbImpact");
            root.SetActive(false);
            root.transform.position = point;
            UnityEngine.ParticleSystem burst = AddParticles(root, true);
            root.SetActive(true);
            burst.Play();
            // Particles from the burst at time zero live at most 0.45 s, so destroying the root
            // after 0.65 s lets all of them fade out first.
            UnityEngine.Object.Destroy(root, 0.65f);
            return root;
        }

        /// <summary>
        /// Configures one ParticleSystem on root for either mode. Burst mode emits 18 particles
        /// once at time zero and launches them faster (1.3–3.2 against 0.35–1.1). Trail mode loops
        /// at 24 per second. Both modes share the size range, colour range, fade and material.
        /// </summary>
        private UnityEngine.ParticleSystem AddParticles(UnityEngine.GameObject root, bool burst)
        {
            UnityEngine.ParticleSystem particles = root.AddComponent<UnityEngine.ParticleSystem>();
            UnityEngine.ParticleSystem.MainModule main = particles.main;
            main.loop = !burst;
            main.playOnAwake = false;
            main.duration = 0.5f;
            main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(burst ? 1.3f : 0.35f, burst ? 3.2f : 1.1f);
            main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            main.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(
                new UnityEngine.Color(0.33f, 0.87f, 1f, 0.9f),
                new UnityEngine.Color(0.73f, 0.42f, 1f, 0.85f));
            main.maxParticles = 48;
            // World simulation space leaves sparkles where they spawned instead of carrying them
            // along with the moving projectile.
            main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            UnityEngine.ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = burst ? 0f : 24f;
            if (burst)
            {
                emission.SetBursts(new[] { new UnityEngine.ParticleSystem.Burst(0f, 18) });
            }
            UnityEngine.ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
            shape.radius = 0.07f;
            // White colour keys keep each particle's start colour, so the gradient only fades
            // alpha from full to zero over its life.
            UnityEngine.ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            UnityEngine.Gradient gradient = new UnityEngine.Gradient();
            gradient.SetKeys(
                new[] {
                    new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0f),
                    new UnityEngine.GradientColorKey(UnityEngine.Color.white, 1f) },
                new[] {
                    new UnityEngine.GradientAlphaKey(1f, 0f),
                    new UnityEngine.GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            // Unity adds the ParticleSystemRenderer along with the ParticleSystem, so it is
            // fetched rather than added.
            UnityEngine.ParticleSystemRenderer renderer = particles.GetComponent<UnityEngine.ParticleSystemRenderer>();
            renderer.sharedMaterial = _particleMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return particles;
        }

        /// <summary>
        /// Creates each shared asset only while it is null, so it is cheap on every create call and
        /// rebuilds whatever Dispose destroyed. The core material is built first because the
        /// particle material may fall back to its shader.
        /// </summary>
        private void EnsureAssets()
        {
            if (_coreMaterial == null)
            {
                // Shaders are tried in order. If none is found, the create call throws instead of
                // building an unrendered object.
                UnityEngine.Shader shader = UnityEngine.Shader.Find("Unlit/Color") ??
                    UnityEngine.Shader.Find("Sprites/Default") ??
                    UnityEngine.Shader.Find("Standard");
                if (shader == null)
                    throw new System.InvalidOperationException("No shader is available for Spirit Orb.");

                _coreMaterial = new UnityEngine.Material(shader);
                _coreMaterial.name = "UniversalWandSpiritCore";
                _coreMaterial.color = new UnityEngine.Color(0.72f, 0.94f, 1f, 1f);
                // Emission is set only on shaders that expose _EmissionColor; components above 1
                // make the glow brighter than the base colour.
                if (_coreMaterial.HasProperty("_EmissionColor"))
                {
                    _coreMaterial.EnableKeyword("_EMISSION");
                    _coreMaterial.SetColor("_EmissionColor", new UnityEngine.Color(0.7f, 1.2f, 1.6f));
                }
            }

            if (_particleMaterial == null)
            {
                // Falls back to the core material's shader, which is non-null once the block above
                // has run.
                UnityEngine.Shader particle = UnityEngine.Shader.Find("Particles/Standard Unlit") ??
                    UnityEngine.Shader.Find("Sprites/Default") ??
                    _coreMaterial.shader;
                _particleMaterial = new UnityEngine.Material(particle);
                _particleMaterial.name = "UniversalWandSpiritParticles";
                _particleMaterial.color = UnityEngine.Color.white;
                if (_particleMaterial.HasProperty("_Mode")) _particleMaterial.SetFloat("_Mode", 2f);
                // Each blend property is set only when the shader has it. SrcAlpha with One gives
                // additive blending, so overlapping sparkles brighten.
                if (_particleMaterial.HasProperty("_SrcBlend"))
                    _particleMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (_particleMaterial.HasProperty("_DstBlend"))
                    _particleMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                // No depth writes plus the transparent queue keep the particles from hiding each
                // other.
                if (_particleMaterial.HasProperty("_ZWrite")) _particleMaterial.SetInt("_ZWrite", 0);
                _particleMaterial.EnableKeyword("_ALPHABLEND_ON");
                _particleMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }

            if (_coreMesh == null)
            {
                // An octahedron: six vertices at the unit axis ends and eight triangles, four
                // around the top vertex and four around the bottom. Every vertex is shared by four
                // faces, so RecalculateNormals averages them and the shape shades smoothly.
                _coreMesh = new UnityEngine.Mesh();
                _coreMesh.name = "UniversalWandSpiritOrbCore";
                _coreMesh.vertices = new[]
                {
                    UnityEngine.Vector3.up,
                    UnityEngine.Vector3.down,
                    UnityEngine.Vector3.left,
                    UnityEngine.Vector3.right,
                    UnityEngine.Vector3.forward,
                    UnityEngine.Vector3.back
                };
                _coreMesh.triangles = new[]
                {
                    0, 4, 3, 0, 3, 5, 0, 5, 2, 0, 2, 4,
                    1, 3, 4, 1, 5, 3, 1, 2, 5, 1, 4, 2
                };
                _coreMesh.RecalculateNormals();
                _coreMesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Destroys the audio and the shared materials and mesh referenced by every projectile and
        /// impact built so far. It then clears the fields so EnsureAssets rebuilds them if this
        /// instance is used again.
        /// </summary>
        public void Dispose()
        {
            _audio.Dispose();
            if (_coreMaterial != null) UnityEngine.Object.Destroy(_coreMaterial);
            if (_particleMaterial != null) UnityEngine.Object.Destroy(_particleMaterial);
            if (_coreMesh != null) UnityEngine.Object.Destroy(_coreMesh);
            _coreMaterial = null;
            _particleMaterial = null;
            _coreMesh = null;
        }
    }
}
