/*
 * Implements the light spell module. Casting spends 2 eitr, spawns a wisp locally and publishes a
 * visual that other clients replay through PlayVisual. Tick keeps a passive light at the wand tip
 * and republishes it every second; Stop turns it off and publishes that too. Wisp animation runs
 * from a hidden driver object's LateUpdate into TickEffects. The driver is created on first use
 * and never on a headless server.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace UniversalWand.Custom
{
    internal sealed class WispLightSpell : ICustomSpellModule, IDisposable
    {
        private readonly WispLightSpellVisuals _visuals = new WispLightSpellVisuals();
        private WispLightSpellDriver? _driver;
        private CustomSpellContext? _lastContext;
        private float _nextTipPublication;
        private Transform? _localTip;
        private Player? _tipCaster;
        private float _nextTipSearch;
        private bool _tipEnabled;
        private bool _disposed;

        /// <summary>
        /// Eitr is spent only after the caster, mode and permission checks pass. A secondary cast
        /// places the wisp with zero launch speed.
        /// </summary>
        public bool TryCast(CustomSpellContext context, bool secondary)
        {
            if (_disposed || context == null || context.Caster == null
                || context.ModeId != "custom.light" || context.IsAllowed == null || !context.IsAllowed()
                || context.TrySpendEitr == null || !context.TrySpendEitr(2f))
            {
                return false;
            }
            EnsureDriver();

            _lastContext = context;
            _visuals.Spawn(context.Caster.GetInstanceID(), context.Origin, context.AimDirection, secondary);
            context.PublishVisual?.Invoke(new CustomSpellVisual
            {
                Kind = secondary ? CustomVisualKind.LightPlaced : CustomVisualKind.LightThrown,
                CastId = context.NextCastId?.Invoke() ?? 0,
                Origin = context.Origin,
                Direction = context.AimDirection,
                Duration = WispLightSpellMotion.Lifetime,
                Magnitude = secondary ? 0f : WispLightSpellMotion.LaunchSpeed
            });
            return true;
        }

        public void Tick(CustomSpellContext context)
        {
            if (_disposed || context == null || context.Caster == null)
            {
                return;
            }
            if (context.ModeId != "custom.light" || context.IsAllowed == null || !context.IsAllowed())
            {
                Stop(context.Caster);
                return;
            }
            EnsureDriver();

            _lastContext = context;
            // A different caster invalidates the cached tip transform and forces a new search.
            if (_tipCaster != context.Caster)
            {
                _tipCaster = context.Caster;
                _localTip = null;
                _nextTipSearch = 0f;
            }
            // While no tip is found, the search runs at most every 0.5 s.
            if (_localTip == null && Time.time >= _nextTipSearch)
            {
                _localTip = FindTip(context.Caster);
                _nextTipSearch = Time.time + 0.5f;
            }
            _visuals.SetPassive(context.Caster.GetInstanceID(), context.Origin, true, _localTip);
            // The tip state is republished every second with a 2.5 s duration, which spans more
            // than two publication intervals.
            if (!_tipEnabled || Time.time >= _nextTipPublication)
            {
                _tipEnabled = true;
                _nextTipPublication = Time.time + 1f;
                context.PublishVisual?.Invoke(new CustomSpellVisual
                {
                    Kind = CustomVisualKind.LightTip,
                    CastId = context.NextCastId?.Invoke() ?? 0,
                    Origin = context.Origin,
                    Direction = context.AimDirection,
                    Duration = 2.5f
                });
            }
        }

        /// <summary>
        /// Falls back to the last context's caster when player is null. LightTipOff is published
        /// only if the tip was on.
        /// </summary>
        public void Stop(Player player)
        {
            Player? target = player != null ? player : _lastContext?.Caster;
            if (target != null)
            {
                _visuals.SetPassive(target.GetInstanceID(), Vector3.zero, false, null);
            }
            if (_tipEnabled && _lastContext != null)
            {
                _lastContext.PublishVisual?.Invoke(new CustomSpellVisual
                {
                    Kind = CustomVisualKind.LightTipOff,
                    CastId = _lastContext.NextCastId?.Invoke() ?? 0,
                    Origin = _lastContext.Origin
                });
            }
            _tipEnabled = false;
            _localTip = null;
            _tipCaster = null;
            _nextTipSearch = 0f;
        }

        public void PlayVisual(CustomSpellVisual visual, Player caster)
        {
            if (_disposed || visual == null || caster == null || GUIManager.IsHeadless()) return;
            EnsureDriver();

            long owner = caster.GetInstanceID();
            switch (visual.Kind)
            {
                case CustomVisualKind.LightThrown:
                case CustomVisualKind.LightPlaced:
                    _visuals.Spawn(owner, visual.Origin, visual.Direction, visual.Kind == CustomVisualKind.LightPlaced);
                    break;
                case CustomVisualKind.LightTip:
                    Transform? tip = FindTip(caster);
                    _visuals.SetPassive(owner, tip != null ? tip.position : visual.Origin, true, tip);
                    break;
                case CustomVisualKind.LightTipOff:
                    _visuals.SetPassive(owner, visual.Origin, false, null);
                    break;
            }
        }

        /// <summary>
        /// Returns the first child named WandTip whose parent is named UniversalWandModel under the
        /// right-hand attachment, or null.
        /// </summary>
        private static Transform? FindTip(Player player)
        {
            VisEquipment visual = player.GetVisEquipment();
            if (visual == null || visual.m_rightHand == null) return null;
            foreach (Transform candidate in visual.m_rightHand.GetComponentsInChildren<Transform>())
            {
                if (candidate.name == "WandTip" && candidate.parent != null
                    && candidate.parent.name == "UniversalWandModel")
                {
                    return candidate;
                }
            }
            return null;
        }

        private void EnsureDriver()
        {
            if (_driver != null || GUIManager.IsHeadless()) return;
            GameObject owner = new GameObject("UniversalWandWispLifetime")
            {
                hideFlags = HideFlags.DontSave
            };
            _driver = owner.AddComponent<WispLightSpellDriver>();
            _driver.TickEffects = TickEffects;
        }

        /// <summary>
        /// Once the last context reports the spell disallowed, the tip is stopped and every wisp is
        /// cleared.
        /// </summary>
        private void TickEffects(float deltaTime)
        {
            if (_disposed) return;
            if (_lastContext?.IsAllowed != null && !_lastContext.IsAllowed())
            {
                Stop(_lastContext.Caster);
                _visuals.Clear();
                return;
            }
            _visuals.Tick(deltaTime);
        }

        /// <summary>
        /// Stop runs before the context is dropped, so LightTipOff can still be published.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            Stop(_lastContext?.Caster);
            _disposed = true;
            _visuals.Dispose();
            if (_driver != null)
            {
                _driver.TickEffects = null;
                UnityEngine.Object.Destroy(_driver.gameObject);
            }
            _driver = null;
            _lastContext = null;
        }
    }

    internal sealed class WispLightSpellDriver : MonoBehaviour
    {
        internal Action<float>? TickEffects;

        private void LateUpdate()
        {
            TickEffects?.Invoke(Time.deltaTime);
        }
    }

    /// <summary>
    /// The wisp coasts at 12 m/s for 1.25 s (15 m), then eases toward an extra 12 / 4 = 3 m, for 18
    /// m at most. At age 2.25 s it has covered 15 + 3(1 - e^-4), about 17.95 m. Ages beyond
    /// Lifetime are clamped.
    /// </summary>
    internal static class WispLightSpellMotion
    {
        internal const float Lifetime = 30f;
        internal const float LaunchSpeed = 12f;
        private const float CoastTime = 1.25f;
        private const float Drag = 4f;

        internal static float DistanceAt(float age)
        {
            if (age <= 0f) return 0f;
            if (age <= CoastTime) return age * LaunchSpeed;
            float settle = Math.Min(age, Lifetime) - CoastTime;
            return CoastTime * LaunchSpeed + LaunchSpeed / Drag * (1f - (float)Math.Exp(-Drag * settle));
        }
    }
}
