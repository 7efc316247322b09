/*
 * Runs a frontal shield cast with the secondary action in two eligible modes. A cast costs 25 eitr
 * and lasts 8 seconds, with a capacity of 200 plus 300 times the Blood Magic skill factor. A
 * static prefix hands each incoming hit to the Active instance's Absorb. Absorb traces the hit
 * onto an ellipse in front of the caster and reduces its damage from the remaining capacity. Start
 * and stop visuals are published for other players, and remote shields are keyed by player. Cast
 * IDs that were already stopped are remembered, so a start that arrives late is ignored.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UniversalWand.Patches;
using UnityEngine;

namespace UniversalWand.Custom
{
    sealed class ForwardShieldSpell : ICustomSpellModule, IDisposable
    {
        internal const float EitrCost = 25f, Lifetime = 8f;
        const int MaximumStoppedVisuals = 128;
        /// <summary>
        /// Shields shown for other players, at most one per player.
        /// </summary>
        readonly Dictionary<Player, ForwardShieldSpellVisual> _remote = new Dictionary<Player, ForwardShieldSpellVisual>();
        /// <summary>
        /// Cast IDs already stopped, per player. The queue evicts the oldest entry once more than
        /// 128 are held across all players.
        /// </summary>
        readonly Dictionary<Player, HashSet<int>> _stoppedVisuals = new Dictionary<Player, HashSet<int>>();
        readonly Queue<KeyValuePair<Player, int>> _stoppedOrder = new Queue<KeyValuePair<Player, int>>();
        CustomSpellContext _context; ForwardShieldSpellVisual _visual;
        float _expires, _capacity; int _castId; bool _disposed;
        internal static ForwardShieldSpell Active { get; private set; }
        /// <summary>
        /// The most recently constructed instance becomes the one the damage prefix uses.
        /// </summary>
        internal ForwardShieldSpell() { Active = this; }
        public bool TryCast(CustomSpellContext context, bool secondary)
        {
            if (_disposed || !secondary || context == null || context.Caster == null || context.Caster != Player.m_localPlayer || context.Caster.IsDead() || !ForwardShieldSpellMath.IsEligibleMode(context.ModeId) || context.Wand == null || context.Caster.GetCurrentWeapon() != context.Wand || !IsOwned(context.Caster) || context.IsAllowed == null || !context.IsAllowed()) return false;
            // Eitr is spent only after every other check has passed.
            if (context.TrySpendEitr == null || !context.TrySpendEitr(EitrCost)) return false;
            float skill = Mathf.Clamp01(context.Caster.GetSkillFactor(Skills.SkillType.BloodMagic));
            // For example, a skill factor of 0.5 gives a capacity of 200 + 300 × 0.5 = 350.
            _context = context; _capacity = 200f + 300f * skill; _expires = Time.time + Lifetime;
            _castId = context.NextCastId != null ? context.NextCastId() : _castId + 1;
            DestroyVisual(ref _visual); _visual = ForwardShieldSpellVisual.Create(context.Caster, Lifetime, _castId);
            Publish(context, new CustomSpellVisual { Kind = CustomVisualKind.ForwardShield, CastId = _castId, Origin = context.Caster.GetCenterPoint(), Direction = Facing(context.Caster), Duration = Lifetime, Magnitude = _capacity });
            return true;
        }
        public void Tick(CustomSpellContext context)
        {
            if (_context == null) return;
            // A changed caster or wand, or a missing context, ends the shield.
            if (context == null || context.Caster != _context.Caster || context.Wand != _context.Wand) { Stop(_context.Caster); return; }
            _context = context; if (!CanProtect()) Stop(context.Caster);
        }
        internal void Absorb(SEMan effects, HitData hit, Character attacker)
        {
            if (_context == null || _context.Caster == null || hit == null) return;
            Player caster = _context.Caster;
            // Only hits on the caster's own status-effect manager are considered.
            if (effects != caster.GetSEMan() || !CanProtect()) return;
            if (!IsOwned(caster) || attacker == caster || !IsContactHit(hit, attacker)) return;
            Vector3 facing = Facing(caster), towardSource;
            // The direction to the source comes from the reversed hit direction for ranged hits,
            // from the attacker's position for melee, or from the hit direction as a fallback.
            // Without any of these, the hit passes through.
            if (hit.m_ranged && hit.m_dir.sqrMagnitude > 0.0001f) towardSource = -hit.m_dir.normalized;
            else if (attacker != null) towardSource = (attacker.GetCenterPoint() - caster.GetCenterPoint()).normalized;
            else if (hit.m_dir.sqrMagnitude > 0.0001f) towardSource = -hit.m_dir.normalized;
            else return;
            Vector3 center = caster.GetCenterPoint() + facing * ForwardShieldSpellMath.FrontOffset;
            // Hits arriving from the side or from behind (dot ≤ 0.05) are not blocked.
            float approach = Vector3.Dot(towardSource, facing); if (approach <= 0.05f) return;
            // Traces the hit point toward the source until it reaches the shield plane. A negative
            // distance means the point already lies past that plane on the facing side.
            float distance = Vector3.Dot(center - hit.m_point, facing) / approach; if (distance < 0f) return;
            Vector3 local = hit.m_point + towardSource * distance - center;
            Vector3 right = Vector3.Cross(Vector3.up, facing).normalized;
            // The horizontal offset is measured along the caster's right axis, and the vertical
            // offset is the world-height difference from the shield center.
            if (!ForwardShieldSpellMath.IntersectsFront(approach, Vector3.Dot(local, right), local.y)) return;
            float remaining, fraction;
            // For example, with incoming 150 and capacity 100, the remaining capacity is 0 and the
            // damage fraction is 50/150 ≈ 0.33. The damage is scaled, and the shield then stops.
            if (!ForwardShieldSpellMath.Absorb(hit.m_damage.GetTotalDamage(), _capacity, out remaining, out fraction)) return;
            hit.m_damage.Modify(fraction); hit.m_pushForce *= fraction;
            // A fully absorbed hit also loses its status effect and stagger.
            if (fraction == 0f) { hit.m_statusEffectHash = 0; hit.m_staggerMultiplier = 0f; }
            _capacity = remaining; if (_visual != null) _visual.Pulse(); if (_capacity <= 0f) Stop(caster);
        }
        /// <summary>
        /// Rechecks every cast condition, plus the remaining capacity, the expiry time, teleporting
        /// and cutscenes.
        /// </summary>
        bool CanProtect() { return !_disposed && _context != null && _context.Caster != null && _context.Caster == Player.m_localPlayer && !_context.Caster.IsDead() && !_context.Caster.IsTeleporting() && !_context.Caster.InCutscene() && _capacity > 0f && Time.time < _expires && ForwardShieldSpellMath.IsEligibleMode(_context.ModeId) && _context.Caster.GetCurrentWeapon() == _context.Wand && _context.IsAllowed != null && _context.IsAllowed(); }
        /// <summary>
        /// Undefined hit types count only when they have an attacker or are ranged.
        /// </summary>
        static bool IsContactHit(HitData hit, Character attacker) { switch (hit.m_hitType) { case HitData.HitType.EnemyHit: case HitData.HitType.PlayerHit: case HitData.HitType.Turret: case HitData.HitType.Catapult: return true; case HitData.HitType.Undefined: return attacker != null || hit.m_ranged; default: return false; } }
        static bool IsOwned(Player caster) { var zn = caster.GetComponent<ZNetView>(); return zn != null && zn.IsValid() && zn.IsOwner(); }
        /// <summary>
        /// A null player clears everything. That includes every remote shield and the stopped-ID
        /// memory, as well as the local shield.
        /// </summary>
        public void Stop(Player player)
        {
            if (_context != null && (player == null || player == _context.Caster))
            { var context = _context; _context = null; _capacity = 0f; _expires = 0f; DestroyVisual(ref _visual); Publish(context, new CustomSpellVisual { Kind = CustomVisualKind.ForwardShieldOff, CastId = _castId, Origin = context.Caster != null ? context.Caster.GetCenterPoint() : context.Origin }); }
            if (player == null) { foreach (var visual in _remote.Values) if (visual != null) UnityEngine.Object.Destroy(visual.gameObject); _remote.Clear(); _stoppedVisuals.Clear(); _stoppedOrder.Clear(); }
        }
        /// <summary>
        /// A stop records its cast ID, and it removes the shown shield only when the IDs match. A
        /// start is ignored when its ID was already stopped or is already shown, and its duration
        /// is capped at Lifetime.
        /// </summary>
        public void PlayVisual(CustomSpellVisual visual, Player caster)
        {
            if (_disposed || visual == null || caster == null || caster == Player.m_localPlayer) return;
            ForwardShieldSpellVisual old; _remote.TryGetValue(caster, out old);
            if (visual.Kind == CustomVisualKind.ForwardShieldOff)
            { RememberStopped(caster, visual.CastId); if (old != null && old.CastId != visual.CastId) return; DestroyVisual(ref old); _remote.Remove(caster); return; }
            HashSet<int> stopped;
            if (visual.Kind != CustomVisualKind.ForwardShield || visual.Duration <= 0f || (_stoppedVisuals.TryGetValue(caster, out stopped) && stopped.Contains(visual.CastId)) || (old != null && old.CastId == visual.CastId)) return;
            DestroyVisual(ref old); _remote[caster] = ForwardShieldSpellVisual.Create(caster, Mathf.Min(visual.Duration, Lifetime), visual.CastId);
        }
        void RememberStopped(Player caster, int castId)
        {
            HashSet<int> ids;
            if (!_stoppedVisuals.TryGetValue(caster, out ids)) { ids = new HashSet<int>(); _stoppedVisuals.Add(caster, ids); }
            if (!ids.Add(castId)) return; _stoppedOrder.Enqueue(new KeyValuePair<Player, int>(caster, castId));
            while (_stoppedOrder.Count > MaximumStoppedVisuals) { var oldest = _stoppedOrder.Dequeue(); HashSet<int> old = _stoppedVisuals[oldest.Key]; old.Remove(oldest.Value); if (old.Count == 0) _stoppedVisuals.Remove(oldest.Key); }
        }
        /// <summary>
        /// Stop(null) runs before the flag is set, so the final stop is still published.
        /// </summary>
        public void Dispose() { if (_disposed) return; Stop(null); _disposed = true; if (Active == this) Active = null; }
        /// <summary>
        /// Flattens the facing onto the ground plane. When the player looks nearly straight up or
        /// down, it falls back to world forward.
        /// </summary>
        internal static Vector3 Facing(Player caster) { Vector3 facing = caster.transform.forward; facing.y = 0f; return facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward; }
        static void DestroyVisual(ref ForwardShieldSpellVisual visual) { if (visual != null) UnityEngine.Object.Destroy(visual.gameObject); visual = null; }
        /// <summary>
        /// Publishing failures are logged and never interrupt the cast.
        /// </summary>
        static void Publish(CustomSpellContext context, CustomSpellVisual visual)
        {
            try { if (context.PublishVisual != null) context.PublishVisual(visual); }
            catch (Exception exception) { if (PatchContext.LogError != null) PatchContext.LogError("Forward Shield presentation synchronization failed: " + exception); }
        }
    }
    static class ForwardShieldSpellDamagePatch
    {
        static bool _reportedFailure;
        /// <summary>
        /// A failure is logged once, then suppressed until a call succeeds, and the hit continues
        /// unchanged.
        /// </summary>
        static void Prefix(SEMan __instance, HitData hit, Character attacker)
        {
            try { if (ForwardShieldSpell.Active != null) ForwardShieldSpell.Active.Absorb(__instance, hit, attacker); _reportedFailure = false; }
            catch (Exception exception) { if (!_reportedFailure && PatchContext.LogError != null) PatchContext.LogError("Forward Shield absorption failed; native damage processing continues: " + exception); _reportedFailure = true; }
        }
    }
    static class ForwardShieldSpellMath
    {
        internal const float HalfWidth = 1.2f, HalfHeight = 1.35f, FrontOffset = 0.75f;
        internal static bool IsEligibleMode(string mode) { return mode == "custom.spirit_orb" || mode == "custom.lightning_strike"; }

        /// <summary>
        /// This is a normalized ellipse test. For example, horizontal 0.6 and vertical 0.675 give x
        /// = y = 0.5, so 0.5 ≤ 1 and the hit is inside.
        /// </summary>
        internal static bool IntersectsFront(float approachDot, float horizontal, float vertical)
        {
            if (!IsFinite(approachDot) || !IsFinite(horizontal) || !IsFinite(vertical) || approachDot <= 0.05f)
                return false;
            float x = horizontal / HalfWidth, y = vertical / HalfHeight;
            return x * x + y * y <= 1f;
        }

        /// <summary>
        /// When the hit is not absorbed, the outputs stay at full capacity and a fraction of 1 so
        /// callers can ignore them.
        /// </summary>
        internal static bool Absorb(float incoming, float capacity, out float remainingCapacity, out float damageFraction)
        {
            remainingCapacity = capacity; damageFraction = 1f;
            if (!IsFinite(incoming) || !IsFinite(capacity) || incoming <= 0f || capacity <= 0f) return false;
            float absorbed = Math.Min(incoming, capacity);
            remainingCapacity = Math.Max(0f, capacity - absorbed);
            damageFraction = Math.Max(0f, (incoming - absorbed) / incoming);
            return true;
        }
        static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
