/*
 * Plays a short spatial cast sound for the spirit orb at a world position. Play first resolves a
 * clip through EnsureClip. EnsureClip borrows a short clip from the trigger effects of the
 * "StaffIceShards" item prefab, and if none fits it synthesises its own. _ownsClip records which
 * path won, and that choice sets the pitch, the volume and whether Dispose destroys the clip. Each
 * sound gets its own short-lived GameObject with an AudioSource and a SpiritOrbSpellAudioVoice
 * fade, tracked in _voices so the count stays capped and Dispose can remove any still alive.
 */
namespace UniversalWand.Custom
{
    internal sealed class SpiritOrbSpellAudio : System.IDisposable
    {
        /// <summary>
        /// Cap on simultaneous voice objects; when it is reached, the oldest voice is destroyed
        /// before a new one is made.
        /// </summary>
        private const int MaxVoices = 16;
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _voices = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private UnityEngine.AudioClip _clip;
        private UnityEngine.AudioSource _template;
        private bool _ownsClip;

        internal void Play(UnityEngine.Vector3 origin)
        {
            // Returns early when Unity has no graphics device, as in headless runs, so no audio
            // objects are created there.
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            EnsureClip();
            if (_clip == null) return;

            // Voices already destroyed by their timer compare equal to null under Unity's object
            // equality, so they are pruned before the cap is checked.
            _voices.RemoveAll(voice => voice == null);
            if (_voices.Count >= MaxVoices)
            {
                UnityEngine.Object.Destroy(_voices[0]);
                _voices.RemoveAt(0);
            }

            UnityEngine.GameObject voiceObject = new UnityEngine.GameObject("UniversalWandSpiritOrbCastSound");
            _voices.Add(voiceObject);
            voiceObject.transform.position = origin;
            UnityEngine.AudioSource source = voiceObject.AddComponent<UnityEngine.AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.clip = _clip;
            source.spatialBlend = 1f;
            source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
            source.minDistance = 1.5f;
            source.maxDistance = 24f;
            source.dopplerLevel = 0f;
            // A borrowed clip plays faster and quieter than the generated one, which plays at its
            // natural pitch.
            source.pitch = _ownsClip ? 1f : 1.15f;
            source.volume = _ownsClip ? 0.3f : 0.22f;
            if (_template != null) source.outputAudioMixerGroup = _template.outputAudioMixerGroup;

            // The voice lives for the clip's playback time at this pitch, capped at 0.42 s. A 0.6
            // s borrowed clip at pitch 1.15 plays for about 0.52 s and is cut to 0.42 s; the
            // generated 0.22 s clip at pitch 1 keeps 0.22 s.
            float lifetime = UnityEngine.Mathf.Min(0.42f, _clip.length / source.pitch);
            voiceObject.AddComponent<SpiritOrbSpellAudioVoice>().Initialize(source, lifetime);
            source.Play();
            // The object outlives the fade by 0.03 s, so the release envelope reaches zero before
            // the source is destroyed.
            UnityEngine.Object.Destroy(voiceObject, lifetime + 0.03f);
        }

        private void EnsureClip()
        {
            if (_clip != null) return;
            UnityEngine.GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffIceShards") : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = item != null ? item.m_itemData?.m_shared : null;
            // The attack's trigger effects are tried before the item's own. A true result means
            // _clip now holds a borrowed asset and nothing is generated.
            if (shared != null && (ReadEffect(shared.m_attack?.m_triggerEffect) || ReadEffect(shared.m_triggerEffect))) return;

            // Fallback clip: 4851 frames at 22050 Hz is 0.22 s of mono audio.
            const int sampleRate = 22050; const int frames = 4851;
            // A fixed seed makes every generated clip identical sample for sample.
            float[] samples = new float[frames]; System.Random random = new System.Random(7301);
            float phase = 0f; float noise = 0f;
            for (int i = 0; i < frames; i++)
            {
                // The sin² envelope starts and ends at zero and peaks at the midpoint.
                float t = i / (float)(frames - 1); float env = UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI); env *= env;
                // Accumulating phase lets the tone sweep smoothly from 1050 Hz down to 570 Hz
                // without jumps.
                phase += 2f * UnityEngine.Mathf.PI * UnityEngine.Mathf.Lerp(1050f, 570f, t) / sampleRate;
                // One-pole smoothing softens the white noise, and its output stays within -1..1.
                noise = noise * 0.72f + ((float)random.NextDouble() * 2f - 1f) * 0.28f;
                samples[i] = env * (0.12f * UnityEngine.Mathf.Sin(phase) + 0.28f * noise);
            }
            _clip = UnityEngine.AudioClip.Create("UniversalWandSpiritOrbSoftPulse", frames, 1, sampleRate, false);
            _ownsClip = true;
            _clip.SetData(samples, 0);
        }

        /// <summary>
        /// Looks at each enabled effect prefab for a usable clip. It checks the prefab's first
        /// AudioSource in its children, then the clip lists of its ZSFX components; the first clip
        /// that passes returns true.
        /// </summary>
        private bool ReadEffect(EffectList effects)
        {
            if (effects?.m_effectPrefabs == null) return false;

            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
            {
                if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
                UnityEngine.AudioSource source = effect.m_prefab.GetComponentInChildren<UnityEngine.AudioSource>(true);
                if (UseClip(source != null ? source.clip : null, source)) return true;
                foreach (ZSFX component in effect.m_prefab.GetComponentsInChildren<ZSFX>(true))
                {
                    if (component.m_audioClips == null) continue;
                    foreach (UnityEngine.AudioClip clip in component.m_audioClips)
                    {
                        // A ZSFX without its own AudioSource falls back to the prefab's first
                        // AudioSource as the mixer template.
                        UnityEngine.AudioSource componentSource = component.GetComponent<UnityEngine.AudioSource>() ?? source;
                        if (UseClip(clip, componentSource)) return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts clips longer than zero and at most 1 s. The first non-null source seen is kept
        /// as _template even when its clip is rejected, so the mixer group can come from an earlier
        /// effect. An accepted clip replaces it with its own source when it has one.
        /// </summary>
        private bool UseClip(UnityEngine.AudioClip clip, UnityEngine.AudioSource template)
        {
            if (_template == null && template != null) _template = template;
            if (clip == null || clip.length <= 0f || clip.length > 1f) return false;
            _clip = clip;
            if (template != null) _template = template;
            return true;
        }

        /// <summary>
        /// Only a generated clip is destroyed, because a borrowed one comes from a prefab asset.
        /// After the reset, the next Play resolves a clip again.
        /// </summary>
        public void Dispose()
        {
            foreach (UnityEngine.GameObject voice in _voices)
                if (voice != null) UnityEngine.Object.Destroy(voice);
            _voices.Clear();
            if (_ownsClip && _clip != null) UnityEngine.Object.Destroy(_clip);
            _clip = null;
            _template = null;
            _ownsClip = false;
        }
    }
}
