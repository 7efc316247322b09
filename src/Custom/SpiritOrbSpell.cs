/*
 * Implements a fast straight-line orb spell. On the caster's client TryCast validates the context,
 * spends eitr, spawns a projectile and publishes launch and impact visuals. Other clients receive
 * those through PlayVisual and replay a flight that deals no damage. Each flight is a
 * SpiritOrbSpellFlight component that moves itself each frame; only owner flights test for
 * collisions and apply damage. Flights are tracked in a dictionary keyed by caster and cast id,
 * and their removal callbacks keep it and the owner count in step, while a bounded set of
 * completed keys stops a late or repeated visual for the same cast from replaying.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniversalWand.Custom
{
    /// <summary>Owner-local point projectile sweep and bounded remote presentation for Spirit Orb.</summary>
    internal sealed class SpiritOrbSpell : ICustomSpellModule
    {
        internal const float EitrCost = 6f;
        internal const float SpiritDamage = 80f;
        internal const float LightningDamage = 20f;
        internal const float Speed = 45f;
        internal const float Radius = 0.16f;
        internal const float Lifetime = 3f;
        /// <summary>
        /// Caps concurrent local flights; TryCast refuses casts beyond it.
        /// </summary>
        private const int MaxOwnerFlights = 24;
        /// <summary>
        /// Remote flights are counted as all tracked flights minus owner flights.
        /// </summary>
        private const int MaxRemoteFlights = 96;

        private readonly SpiritOrbSpellVisuals _visuals = new SpiritOrbSpellVisuals();
        private readonly Dictionary<long, SpiritOrbSpellFlight> _flights = new Dictionary<long, SpiritOrbSpellFlight>();
        /// <summary>
        /// Keys that have already impacted, bounded to 256 by _completedOrder, which keeps their
        /// insertion order for eviction.
        /// </summary>
        private readonly HashSet<long> _completed = new HashSet<long>();
        private readonly Queue<long> _completedOrder = new Queue<long>();
        /// <summary>
        /// Impact effect objects, capped at 64 by destroying the oldest.
        /// </summary>
        private readonly List<GameObject> _impacts = new List<GameObject>();
        private int _ownerFlights;
        private bool _disposed;

        /// <summary>
        /// Any failed check returns false before anything is spent. The projectile is created
        /// before spending and destroyed if the spend fails. Damage scale runs 1 to 1.5 from the
        /// skill factor clamped to 0..1; a factor of 0.4 gives 1.2, so 96 spirit and 24 lightning
        /// damage.
        /// </summary>
        public bool TryCast(CustomSpellContext context, bool secondary)
        {
            if (_disposed || secondary || context == null || context.ModeId != "custom.spirit_orb" || !CustomSpellUtility.IsOwner(context.Caster) || !CustomSpellUtility.Finite(context.Origin) || context.IsAllowed == null || !context.IsAllowed() || context.TrySpendEitr == null || context.NextCastId == null || _ownerFlights >= MaxOwnerFlights || !ValidDirection(context.AimDirection))
                return false;
            Player caster = context.Caster;
            Vector3 direction = context.AimDirection.normalized;
            GameObject visual = _visuals.CreateProjectile(context.Origin, direction);
            if (!context.TrySpendEitr(EitrCost))
            {
                UnityEngine.Object.Destroy(visual);
                return false;
            }
            int castId = context.NextCastId();
            long key = Key(caster, castId);
            float skillLevel = caster.GetSkillLevel(Skills.SkillType.ElementalMagic);
            float damageScale = 1f + 0.5f * Mathf.Clamp01(caster.GetSkillFactor(Skills.SkillType.ElementalMagic));
            byte worldLevel = (byte)(context.Wand != null ? context.Wand.m_worldLevel : 0);
            // On a hit, the impact is shown locally and published under the same cast id, so
            // remote clients end their replay at the same point.
            AddFlight(key, visual, caster, direction, true, context.IsAllowed, damageScale, skillLevel, worldLevel, point => {
                Impact(key, point);
                context.PublishVisual?.Invoke(new CustomSpellVisual { Kind = CustomVisualKind.SpiritOrbImpact, CastId = castId, Origin = point, Target = point, Direction = direction, Duration = 0.65f, Magnitude = 1f });
            });
            _visuals.PlayCastSound(context.Origin);
            context.PublishVisual?.Invoke(new CustomSpellVisual { Kind = CustomVisualKind.SpiritOrbLaunch, CastId = castId, Origin = context.Origin, Direction = direction, Duration = Lifetime, Magnitude = Speed });
            return true;
        }

        /// <summary>
        /// Flights drive themselves from their own Update, so these hooks have nothing to do.
        /// </summary>
        public void Tick(CustomSpellContext context) { }
        public void Stop(Player player) { }

        public void PlayVisual(CustomSpellVisual visual, Player caster)
        {
            // The local player's own publications are skipped because the owner already has the
            // real flight.
            if (_disposed || visual == null || caster == null || caster == Player.m_localPlayer || visual.CastId <= 0 || !CustomSpellUtility.Finite(visual.Origin) || !CustomSpellUtility.Finite(visual.Target))
                return;
            long key = Key(caster, visual.CastId);
            if (visual.Kind == CustomVisualKind.SpiritOrbImpact)
            {
                // An impact cancels any replay flight and shows the effect once; an impact
                // arriving before its launch also marks the key completed, so the later launch is
                // ignored.
                if (_completed.Contains(key)) return;
                if (_flights.TryGetValue(key, out SpiritOrbSpellFlight existing) && existing != null)
                    existing.Cancel();
                Impact(key, visual.Target);
                return;
            }
            if (visual.Kind != CustomVisualKind.SpiritOrbLaunch || _completed.Contains(key) || _flights.ContainsKey(key) || _flights.Count - _ownerFlights >= MaxRemoteFlights || !ValidDirection(visual.Direction)) return;
            Vector3 direction = visual.Direction.normalized;
            GameObject projectile = _visuals.CreateProjectile(visual.Origin, direction);
            // A remote flight gets no permission check, damage or impact callback; it only moves
            // until its lifetime ends or it is cancelled.
            AddFlight(key, projectile, caster, direction, false, null, 0f, 0f, 0, null);
            _visuals.PlayCastSound(visual.Origin);
        }

        private void AddFlight(long key, GameObject visual, Player caster, Vector3 direction, bool owner, Func<bool> allowed, float damageScale, float skillLevel, byte worldLevel, Action<Vector3> impact)
        {
            SpiritOrbSpellFlight flight = visual.AddComponent<SpiritOrbSpellFlight>();
            _flights.Add(key, flight);
            if (owner) _ownerFlights++;
            // The removal callback clears the entry only while it still maps to this flight, so a
            // newer flight stored under the same key is left alone.
            flight.Initialize(caster, direction, owner, allowed, damageScale, skillLevel, worldLevel, impact, () => {
                if (_flights.TryGetValue(key, out SpiritOrbSpellFlight item) && item == flight)
                {
                    _flights.Remove(key);
                    if (owner) _ownerFlights--;
                }
            });
        }

        private void Impact(long key, Vector3 point)
        {
            // A duplicate key makes Add return false and nothing happens. When a 257th key arrives
            // the oldest is forgotten, so an impact for it would be shown again.
            if (_disposed || !_completed.Add(key)) return;
            _completedOrder.Enqueue(key);
            while (_completedOrder.Count > 256) _completed.Remove(_completedOrder.Dequeue());
            _impacts.RemoveAll(item => item == null);
            if (_impacts.Count >= 64)
            {
                UnityEngine.Object.Destroy(_impacts[0]);
                _impacts.RemoveAt(0);
            }
            _impacts.Add(_visuals.CreateImpact(point));
        }

        /// <summary>
        /// Instance id in the high 32 bits and the cast id as unsigned in the low 32, so a negative
        /// cast id cannot sign-extend over the high half; id 5 with cast 3 gives 21474836483.
        /// </summary>
        private static long Key(Player caster, int castId) => ((long)caster.GetInstanceID() << 32) | (uint)castId;

        private static bool ValidDirection(Vector3 direction)
        {
            float length = direction.sqrMagnitude;
            // Rejects NaN, infinite or near-zero vectors, those with length under 0.01.
            return !float.IsNaN(length) && !float.IsInfinity(length) && length > 0.0001f;
        }

        /// <summary>
        /// Cancelled flights are destroyed later, and by then their callbacks find the dictionary
        /// already cleared, so the reset owner count is not decremented again.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (SpiritOrbSpellFlight flight in _flights.Values)
                if (flight != null) flight.Cancel();
            _flights.Clear();
            _ownerFlights = 0;
            foreach (GameObject impact in _impacts)
                if (impact != null) UnityEngine.Object.Destroy(impact);
            _impacts.Clear();
            _completed.Clear();
            _completedOrder.Clear();
            _visuals.Dispose();
        }
    }

    /// <summary>
    /// Moves its GameObject along a fixed direction at Speed until it hits something, runs out of
    /// lifetime or is cancelled.
    /// </summary>
    internal sealed class SpiritOrbSpellFlight : MonoBehaviour
    {
        // Collides with world geometry, pieces and characters; triggers are ignored.
        private static readonly int CollisionMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        /// <summary>
        /// Reused query buffers; when a query fills one completely, the allocating version reruns
        /// to get every result.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[64];
        private readonly Collider[] _overlaps = new Collider[32];
        private Player _caster;
        private Vector3 _direction;
        private bool _owner;
        private Func<bool> _allowed;
        private Action<Vector3> _impact;
        private Action _removed;
        private float _damageScale;
        private float _skillLevel;
        private byte _worldLevel;
        /// <summary>
        /// Remaining flight time; the last frame's step is shortened, so total travel is at most
        /// Speed * Lifetime = 135 units.
        /// </summary>
        private float _remaining = SpiritOrbSpell.Lifetime;
        private bool _finished;
        /// <summary>
        /// The first frame also checks for overlap, because a sphere cast does not report colliders
        /// the sphere already starts inside.
        /// </summary>
        private bool _firstStep = true;

        internal void Initialize(Player caster, Vector3 direction, bool owner, Func<bool> allowed, float damageScale, float skillLevel, byte worldLevel, Action<Vector3> impact, Action removed)
        {
            _caster = caster; _direction = direction; _owner = owner; _allowed = allowed; _damageScale = damageScale; _skillLevel = skillLevel; _worldLevel = worldLevel; _impact = impact; _removed = removed;
        }

        private void Update()
        {
            if (_finished) return;
            try
            {
                // Owner flights stop when the caster is no longer owned, is dead, or the
                // permission check fails.
                if (_owner && (!CustomSpellUtility.IsOwner(_caster) || _caster.IsDead() || _allowed == null || !_allowed()))
                {
                    Cancel();
                    return;
                }
                // A 0.02 s frame moves the orb 0.9 units.
                float deltaTime = Mathf.Min(Time.deltaTime, _remaining);
                _remaining -= deltaTime;
                float step = SpiritOrbSpell.Speed * deltaTime;
                if (_owner)
                {
                    Collider collider;
                    Vector3 point;
                    if ((_firstStep && InitialOverlap(out collider, out point)) || Sweep(step, out collider, out point))
                    {
                        // Marking the flight finished before Destroy keeps it from acting again
                        // this frame; damage is applied before the impact callback publishes the
                        // visual.
                        _finished = true;
                        Destroy(gameObject);
                        Damage(collider, point);
                        _impact?.Invoke(point);
                        return;
                    }
                }
                _firstStep = false;
                transform.position += _direction * step;
                // A flight that never hits ends here with no impact visual.
                if (_remaining <= 0f) Cancel();
            }
            catch (Exception ex)
            {
                Cancel();
                Debug.LogError("Universal Wand Spirit Orb stopped after an error: " + ex);
            }
        }

        /// <summary>
        /// Chooses the valid collider whose closest point lies nearest the orb's centre and reports
        /// that point as the impact.
        /// </summary>
        private bool InitialOverlap(out Collider collider, out Vector3 point)
        {
            int found = Physics.OverlapSphereNonAlloc(transform.position, SpiritOrbSpell.Radius, _overlaps, CollisionMask, QueryTriggerInteraction.Ignore);
            Collider[] buffer = found == _overlaps.Length
                ? Physics.OverlapSphere(transform.position, SpiritOrbSpell.Radius, CollisionMask, QueryTriggerInteraction.Ignore)
                : _overlaps;
            if (!ReferenceEquals(buffer, _overlaps)) found = buffer.Length;
            collider = null;
            point = transform.position;
            float best = float.PositiveInfinity;
            for (int i = 0; i < found; i++)
            {
                Collider candidate = buffer[i];
                if (!ValidCollision(candidate)) continue;
                Vector3 candidatePoint = candidate.ClosestPoint(transform.position);
                float distance = (candidatePoint - transform.position).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                collider = candidate;
                point = candidatePoint;
            }
            return collider != null;
        }

        /// <summary>
        /// Takes the nearest valid hit within this frame's step; nearer invalid hits are skipped,
        /// so the orb passes through the caster and dodging characters.
        /// </summary>
        private bool Sweep(float distance, out Collider collider, out Vector3 point)
        {
            int found = Physics.SphereCastNonAlloc(transform.position, SpiritOrbSpell.Radius, _direction, _hits, distance, CollisionMask, QueryTriggerInteraction.Ignore);
            RaycastHit[] buffer = found == _hits.Length
                ? Physics.SphereCastAll(transform.position, SpiritOrbSpell.Radius, _direction, distance, CollisionMask, QueryTriggerInteraction.Ignore)
                : _hits;
            if (!ReferenceEquals(buffer, _hits)) found = buffer.Length;
            collider = null;
            point = Vector3.zero;
            float best = float.PositiveInfinity;
            for (int i = 0; i < found; i++)
            {
                RaycastHit hit = buffer[i];
                if (hit.distance >= best || !ValidCollision(hit.collider)) continue;
                best = hit.distance;
                collider = hit.collider;
                point = hit.point;
            }
            return collider != null;
        }

        private bool ValidCollision(Collider collider)
        {
            // Colliders under the caster's own transform are ignored; other non-character targets
            // are always valid.
            if (collider == null || collider.transform.IsChildOf(_caster.transform)) return false;
            Character character = CustomSpellUtility.FindDestructible(collider) as Character;
            return (character == null || !character.IsDodgeInvincible()) && (character == null || CustomSpellUtility.CanDamage(_caster, collider));
        }

        private void Damage(Collider collider, Vector3 point)
        {
            // Permission and damage rules are checked again at impact time, since they may have
            // changed during the flight.
            if (!_owner || !CustomSpellUtility.IsOwner(_caster) || _allowed == null || !_allowed() || !CustomSpellUtility.CanDamage(_caster, collider)) return;
            IDestructible target = CustomSpellUtility.FindDestructible(collider);
            if (target == null) return;
            HitData hit = new HitData();
            hit.m_damage.m_spirit = SpiritOrbSpell.SpiritDamage * _damageScale;
            hit.m_damage.m_lightning = SpiritOrbSpell.LightningDamage * _damageScale;
            hit.m_point = point; hit.m_dir = _direction; hit.m_hitCollider = collider; hit.m_ranged = true; hit.m_dodgeable = true; hit.m_blockable = true; hit.m_ignorePVP = false;
            hit.m_skill = Skills.SkillType.ElementalMagic; hit.m_skillLevel = _skillLevel; hit.m_skillRaiseAmount = 1f; hit.m_itemLevel = 1; hit.m_itemWorldLevel = _worldLevel;
            hit.m_hitType = HitData.HitType.PlayerHit; hit.m_pushForce = 8f; hit.m_backstabBonus = 1f; hit.m_staggerMultiplier = 1f;
            hit.SetAttacker(_caster);
            target.Damage(hit);
            // The skill is raised only when the target is a Character.
            if (target is Character) _caster.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
        }

        internal void Cancel() { _finished = true; Destroy(gameObject); }

        private void OnDestroy()
        {
            _finished = true;
            // The removal callback runs once and is then cleared, so the module's tracking is
            // updated however the object was destroyed.
            _removed?.Invoke();
            _removed = null;
        }
    }
}
