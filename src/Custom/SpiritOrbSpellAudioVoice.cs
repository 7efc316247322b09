/*
 * Fades a single spirit orb voice in and out by scaling its AudioSource volume each frame.
 * Initialize stores the requested volume and silences the source, and Update rebuilds the volume
 * from the voice's age.
 */
namespace UniversalWand.Custom
{
    internal sealed class SpiritOrbSpellAudioVoice : UnityEngine.MonoBehaviour
    {
        private UnityEngine.AudioSource _source;
        private float _volume;
        private float _duration;
        private float _age;

        internal void Initialize(UnityEngine.AudioSource source, float duration)
        {
            _source = source;
            _volume = source.volume;
            _duration = duration;
            source.volume = 0f;
        }

        private void Update()
        {
            if (_source == null) return;
            _age += UnityEngine.Time.deltaTime;
            // 8 ms attack and 65 ms release. With a duration of 0.22 s at age 0.2 s the gain is
            // 0.02 / 0.065 ≈ 0.31, and past the duration it clamps to zero.
            const float attack = 0.008f; const float release = 0.065f;
            float envelope = UnityEngine.Mathf.Clamp01(_age / attack)
                * UnityEngine.Mathf.Clamp01((_duration - _age) / release);
            _source.volume = _volume * envelope;
        }
    }
}
