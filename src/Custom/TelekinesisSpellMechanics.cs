/*
 * Implements a telekinesis spell in several parts. TelekinesisSpellGesture turns the secondary
 * input into Raise or Release actions. TelekinesisSpellHold pulls a grabbed rigidbody toward an
 * anchor that the caster keeps refreshing, and drops it when any check fails.
 * TelekinesisSpellImpact launches a body and turns its first strong contact into damage. The hold
 * and the targeting checks share a lease stored on the target's ZDO: a holder player ID plus an
 * expiry in milliseconds. Other casters cannot grab the target while that lease is unexpired.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace UniversalWand.Custom
{
    /// <summary>
    /// Per-gesture state machine: call Begin when the gesture starts, then Tick once per frame
    /// until it returns Release or the gesture is cancelled.
    /// </summary>
    internal sealed class TelekinesisSpellGesture
    {
        internal const float HoldThreshold = 0.2f;
        private bool _active;
        private bool _canRelease;
        private bool _raised;
        private float _heldSeconds;

        /// <summary>
        /// With acquisition true, release is disabled, so every held frame raises at once;
        /// otherwise the button must stay held for HoldThreshold seconds before it raises.
        /// </summary>
        internal void Begin(bool acquisition)
        {
            _active = true;
            _canRelease = !acquisition;
            _raised = false;
            _heldSeconds = 0f;
        }

        /// <summary>
        /// Example after Begin(false) at 60 fps: each held frame adds about 0.0167 s, so Raise
        /// starts after about 12 frames and repeats every held frame after that. Letting go before
        /// then returns Release once. Each frame adds at most 0.1 s, so at least two held frames
        /// are needed to reach the threshold. NaN or infinite deltas add nothing.
        /// </summary>
        internal TelekinesisSecondaryAction Tick(bool held, bool inputAllowed, float deltaTime)
        {
            if (!inputAllowed)
            {
                Cancel();
                return TelekinesisSecondaryAction.None;
            }
            if (!_active)
            {
                return TelekinesisSecondaryAction.None;
            }
            if (held)
            {
                if (!float.IsNaN(deltaTime) && !float.IsInfinity(deltaTime))
                {
                    _heldSeconds += Math.Max(0f, Math.Min(0.1f, deltaTime));
                }
                if (!_canRelease || _heldSeconds >= HoldThreshold)
                {
                    _raised = true;
                    return TelekinesisSecondaryAction.Raise;
                }
                return TelekinesisSecondaryAction.None;
            }
            // A tap releases only if release was allowed and nothing was raised; Cancel then makes
            // later ticks return None until the next Begin.
            bool release = _canRelease && !_raised;
            Cancel();
            return release ? TelekinesisSecondaryAction.Release : TelekinesisSecondaryAction.None;
        }

        internal void Cancel()
        {
            _active = false;
            _heldSeconds = 0f;
            _raised = false;
        }
    }

    /// <summary>
    /// The high execution order runs this FixedUpdate after default-order scripts. The caster must
    /// call Refresh within every 0.75 s, or the hold lets go.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class TelekinesisSpellHold : MonoBehaviour
    {
        internal Player? Caster { get; private set; }
        internal Rigidbody? Body { get; private set; }
        internal Vector3 Anchor { get; private set; }
        internal bool IsReleased => _released;
        private ZNetView? _view;
        private Func<bool>? _allowed;
        /// <summary>
        /// _heartbeat is the time of the last Refresh. _ownerDeadline gives 1.5 s from Initialize
        /// to gain ownership. _blockedSince is -1 whenever the body is within 10 m of the anchor.
        /// </summary>
        private float _heartbeat;
        private float _ownerDeadline;
        private float _leaseRefresh;
        private float _blockedSince = -1f;
        private bool _released;
        private TelekinesisSpellAirControl? _airControl;
        private Vector3 _anchorVelocity;
        private ZNet? _world;
        /// <summary>
        /// Fixed hit buffer for the line-of-sight sphere cast; a completely full buffer is treated
        /// as a failure and releases the body.
        /// </summary>
        private readonly RaycastHit[] _lineHits = new RaycastHit[32];

        /// <summary>
        /// Takes the lease straight away, so other casters are blocked before the first FixedUpdate
        /// renews it.
        /// </summary>
        internal void Initialize(Player? caster, Rigidbody? body, ZNetView? view, Vector3 anchor, Func<bool>? allowed)
        {
            Caster = caster;
            Body = body;
            _view = view;
            Anchor = anchor;
            _allowed = allowed;
            _world = ZNet.instance;
            _heartbeat = Time.unscaledTime;
            _ownerDeadline = Time.unscaledTime + 1.5f;
            TelekinesisSpellTargets.RenewLease(Caster, _view);
            _leaseRefresh = Time.unscaledTime;
        }

        /// <summary>
        /// ConstrainAnchor can call Release, which is why _released is checked again after it.
        /// </summary>
        internal void Refresh(Vector3 anchor, float deltaTime)
        {
            if (_released) return;
            anchor = ConstrainAnchor(anchor);
            if (_released) return;
            // Anchor velocity is displacement over delta, capped at 28 m/s and smoothed
            // exponentially. At delta 0.02 the blend weight is 1 - e^-0.36, about 0.30.
            if (deltaTime > 0.0001f && CustomSpellUtility.Finite(deltaTime))
            {
                Vector3 observed = Vector3.ClampMagnitude((anchor - Anchor) / deltaTime, 28f);
                _anchorVelocity = Vector3.Lerp(_anchorVelocity, observed, 1f - Mathf.Exp(-18f * deltaTime));
            }
            Anchor = anchor;
            _heartbeat = Time.unscaledTime;
        }

        /// <summary>
        /// Sphere-casts a 0.35 m radius from the caster's eye toward the wanted point. Hits on the
        /// held body and on the caster are skipped. The anchor is pulled 0.15 m short of the
        /// nearest other hit. Example: wanted 6 m away with a wall at 2 m gives an anchor 1.85 m
        /// out.
        /// </summary>
        private Vector3 ConstrainAnchor(Vector3 wanted)
        {
            if (Caster == null || Body == null)
            {
                return wanted;
            }
            Vector3 origin = Caster.GetEyePoint();
            Vector3 delta = wanted - origin;
            float distance = delta.magnitude;
            if (distance < 0.01f)
            {
                return wanted;
            }
            Vector3 direction = delta / distance;
            int count = Physics.SphereCastNonAlloc(origin, 0.35f, direction, _lineHits,
                distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // On both release paths the previous anchor is returned unchanged.
            if (count >= _lineHits.Length)
            {
                Release();
                return Anchor;
            }
            float limit = distance;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _lineHits[i];
                if (hit.collider == null || hit.rigidbody == Body || hit.collider.GetComponentInParent<Player>() == Caster)
                {
                    continue;
                }
                limit = Mathf.Min(limit, Mathf.Max(0f, hit.distance - 0.15f));
            }
            // The hold releases only when an obstacle actually shortened the line below
            // TelekinesisSpellFollow.MinimumDistance.
            if (limit < distance && limit < TelekinesisSpellFollow.MinimumDistance)
            {
                Release();
                return Anchor;
            }
            return origin + direction * limit;
        }

        private void FixedUpdate()
        {
            if (_released) return;
            // Caster is known to be non-null here because IsOwner(Caster) passed first. Any failed
            // check drops the body: stale heartbeat, more than 32 m from the caster, no ward
            // access at the body or anchor, or another caster's live lease.
            if (!CustomSpellUtility.IsOwner(Caster) || _world != ZNet.instance || Body == null
                || _view == null || !_view.IsValid() || _allowed == null || !_allowed()
                || Time.unscaledTime - _heartbeat > 0.75f
                || Vector3.Distance(Body.worldCenterOfMass, Caster!.GetCenterPoint()) > 32f
                || !TelekinesisSpellTargets.HasAccess(Body.worldCenterOfMass)
                || TelekinesisSpellTargets.HasOtherLease(Caster, Body) || !TelekinesisSpellTargets.HasAccess(Anchor))
            {
                Release();
                return;
            }
            // While the view is not owned locally or the body is kinematic, the hold waits. The
            // deadline is fixed at Initialize and never extended.
            if (!_view.IsOwner() || Body.isKinematic)
            {
                if (Time.unscaledTime > _ownerDeadline) Release();
                return;
            }
            if (!TelekinesisSpellTargets.CanGrab(Caster, Body))
            {
                Release();
                return;
            }
            if (_airControl == null)
            {
                _airControl = new TelekinesisSpellAirControl(Body);
            }
            // The body must trail the anchor by more than 10 m for over 1.5 s without a break
            // before the hold is dropped.
            if (Vector3.Distance(Anchor, Body.worldCenterOfMass) > 10f)
            {
                if (_blockedSince < 0f)
                {
                    _blockedSince = Time.unscaledTime;
                }
                if (Time.unscaledTime - _blockedSince > 1.5f)
                {
                    Release(); return;
                }
            }
            else
            {
                _blockedSince = -1f;
            }
            // The lease is renewed every 0.75 s and lasts 2.5 s, so it stays valid across a few
            // missed renewals.
            if (Time.unscaledTime - _leaseRefresh >= 0.75f)
            {
                TelekinesisSpellTargets.RenewLease(Caster, _view);
                _leaseRefresh = Time.unscaledTime;
            }
            // Proportional pull: an offset of 2 m asks for 20 m/s plus the anchor's velocity,
            // capped at 28 m/s. Each step changes velocity by at most 90 times the step; a 0.02 s
            // step allows 1.8 m/s.
            Vector3 desired = Vector3.ClampMagnitude(_anchorVelocity + (Anchor - Body.worldCenterOfMass) * 10f, 28f);
            Vector3 force = Vector3.ClampMagnitude(desired - Body.linearVelocity,
                90f * Mathf.Min(Time.fixedDeltaTime, 0.05f));
            Body.AddForce(force, ForceMode.VelocityChange);
            // Gravity is cancelled so the held body does not sag below the anchor.
            if (Body.useGravity)
            {
                Body.AddForce(-Physics.gravity, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Idempotent. OnDestroy repeats the cleanup; that second pass does nothing, because
        /// Dispose has nulled its character and the lease holder is already 0.
        /// </summary>
        internal void Release()
        {
            if (_released) return;
            _released = true;
            _airControl?.Dispose();
            _airControl = null;
            TelekinesisSpellTargets.ClearLease(Caster, _view);
            enabled = false;
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            _airControl?.Dispose();
            TelekinesisSpellTargets.ClearLease(Caster, _view);
        }
    }

    /// <summary>
    /// Waits up to 1.5 s after Initialize for local ownership of a non-kinematic body, applies the
    /// launch once, then cancels after 8 s or on losing ownership.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class TelekinesisSpellImpact : MonoBehaviour
    {
        private Player? _caster;
        private Rigidbody? _body;
        private ZNetView? _view;
        private Func<bool>? _allowed;
        private Vector3 _launch;
        /// <summary>
        /// Velocity recorded at the last FixedUpdate. Impact uses it instead of the velocity after
        /// contact.
        /// </summary>
        private Vector3 _incoming;
        private float _created;
        private float _launched;
        private bool _started;
        private bool _finished;
        private bool _preserveVelocity;
        private TelekinesisSpellAirControl? _airControl;
        private TelekinesisSpellCastData _castData;
        private ZNet? _world;

        internal void Initialize(Player? caster, Rigidbody? body, ZNetView? view, Vector3 launch, Func<bool>? allowed,
            TelekinesisSpellCastData castData, bool preserveVelocity = false)
        {
            _caster = caster;
            _body = body;
            _view = view;
            _launch = launch;
            _allowed = allowed;
            _castData = castData;
            _preserveVelocity = preserveVelocity;
            _world = ZNet.instance;
            _created = Time.unscaledTime;
        }

        private void FixedUpdate()
        {
            if (!Valid()) { Cancel(); return; }
            if (!_view!.IsOwner() || _body!.isKinematic)
            {
                if (_started || Time.unscaledTime - _created > 1.5f) Cancel();
                return;
            }
            if (!_started)
            {
                _airControl = new TelekinesisSpellAirControl(_body);
                if (!_preserveVelocity)
                {
                    // A velocity change of launch minus current velocity sets the velocity to
                    // exactly _launch.
                    _body.AddForce(_launch - _body.linearVelocity, ForceMode.VelocityChange);
                }
                _started = true; _launched = Time.unscaledTime;
            }
            _incoming = _body.linearVelocity;
            if (Time.unscaledTime - _launched > 8f) Cancel();
        }

        private bool Valid()
        {
            return !_finished && CustomSpellUtility.IsOwner(_caster) && _world == ZNet.instance
                && _body != null && _view != null && _view.IsValid() && _allowed != null && _allowed();
        }

        private void OnCollisionEnter(Collision collision) => Impact(collision);

        private void OnCollisionStay(Collision collision) => Impact(collision);

        /// <summary>
        /// Contacts in the first 0.06 s after launch are ignored. Speed is measured along the
        /// contact normal: 10 m/s at 60° to the normal counts as 5 m/s. A contact that yields no
        /// damage leaves the flight running.
        /// </summary>
        private void Impact(Collision collision)
        {
            if (!_started || !Valid() || !_view!.IsOwner() || collision == null || collision.collider == null
                || collision.contactCount == 0 || Time.unscaledTime - _launched < 0.06f)
            {
                return;
            }
            Collider collider = collision.collider;
            if (collider.attachedRigidbody == _body || collider.GetComponentInParent<Player>() == _caster)
            {
                return;
            }
            ContactPoint contact = collision.GetContact(0);
            float normalSpeed = Mathf.Max(0f, Vector3.Dot(-contact.normal, _incoming));
            float amount = _castData.DamageAtSpeed(normalSpeed);
            if (amount <= 0f)
            {
                return;
            }
            // Setting _finished first makes Valid fail, so further collision callbacks are
            // ignored.
            _finished = true;
            _airControl?.Dispose();
            _airControl = null;
            TelekinesisSpellTargets.Damage(_caster, collider, contact.point,
                _incoming, amount, _castData);
            // The thrown body is damaged too, by the same amount, in the opposite direction.
            Collider? body = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
            if (body != null)
            {
                TelekinesisSpellTargets.Damage(_caster, body, contact.point, -_incoming, amount, _castData);
            }
            enabled = false; Destroy(this);
        }

        internal void Cancel()
        {
            _finished = true; _airControl?.Dispose(); _airControl = null; enabled = false; Destroy(this);
        }

        private void OnDestroy()
        {
            _airControl?.Dispose();
        }
    }

    /// <summary>
    /// Zeroes a character's air control while it is moved. Dispose restores the saved value only if
    /// the field is still 0, so a value changed elsewhere meanwhile is kept. A body with no
    /// Character does nothing.
    /// </summary>
    internal sealed class TelekinesisSpellAirControl : IDisposable
    {
        private Character? _character;
        private readonly float _original;
        internal TelekinesisSpellAirControl(Rigidbody body)
        {
            _character = body.GetComponent<Character>() ?? body.GetComponentInParent<Character>();
            if (_character == null) return;
            _original = _character.m_airControl;
            _character.m_airControl = 0f;
        }
        public void Dispose()
        {
            if (_character == null) return;
            if (_character.m_airControl == 0f) _character.m_airControl = _original;
            _character = null;
        }
    }

    /// <summary>
    /// Blue point light that fades linearly from intensity 2 to 0. It then destroys its whole
    /// GameObject. Example: duration 1 s at age 0.5 s gives intensity 1.
    /// </summary>
    internal sealed class TelekinesisSpellPulse : MonoBehaviour
    {
        private float _age;
        private float _duration;
        private Light? _light;
        private ZNet? _world;

        internal void Initialize(float duration, bool throwing)
        {
            _duration = duration;
            _world = ZNet.instance;
            _light = gameObject.AddComponent<Light>();
            _light.color = new Color(0.25f, 0.55f, 1f);
            _light.range = throwing ? 5f : 3f;
            _light.intensity = 2f;
        }

        private void Update()
        {
            if (_world != ZNet.instance) { Cancel(); return; }
            _age += Time.deltaTime;
            // A duration of 0 or less cancels on the first Update.
            if (_age >= _duration) { Cancel(); return; }
            if (_light != null) _light.intensity = 2f * (1f - _age / _duration);
        }

        internal void Cancel()
        {
            if (_light != null) _light.enabled = false;
            enabled = false;
            Destroy(gameObject);
        }
    }

    internal static class TelekinesisSpellTargets
    {
        private const string LeaseHolder = "universalwand.telekinesis.holder.v1";
        private const string LeaseUntil = "universalwand.telekinesis.until.v1";

        internal static bool HasAccess(Vector3 point)
        {
            return PrivateArea.CheckAccess(point, 0f, flash: false, wardCheck: true);
        }

        /// <summary>
        /// Uses network time when a ZNet instance exists, so lease expiries compare across peers;
        /// otherwise it uses local unscaled time.
        /// </summary>
        internal static long NowMilliseconds => (long)((ZNet.instance != null
            ? ZNet.instance.GetTimeSeconds() : Time.unscaledTime) * 1000d);

        /// <summary>
        /// A body without a valid ZNetView counts as leased, so it cannot be grabbed. A lease
        /// blocks only when it belongs to a different player and has not expired.
        /// </summary>
        internal static bool HasOtherLease(Player caster, Rigidbody body)
        {
            ZNetView? target = body.GetComponent<ZNetView>() ?? body.GetComponentInParent<ZNetView>();
            if (target == null || !target.IsValid())
            {
                return true;
            }
            ZDO zdo = target.GetZDO();
            long holder = zdo.GetLong(LeaseHolder, 0L);
            return holder != 0L && holder != caster.GetPlayerID() && zdo.GetLong(LeaseUntil, 0L) > NowMilliseconds;
        }

        /// <summary>
        /// Only the ZDO owner writes the lease; on other peers this call does nothing.
        /// </summary>
        internal static void RenewLease(Player? caster, ZNetView? target)
        {
            if (caster == null || target == null || !target.IsValid() || !target.IsOwner()) return;
            target.GetZDO().Set(LeaseHolder, caster.GetPlayerID());
            target.GetZDO().Set(LeaseUntil, NowMilliseconds + 2500L);
        }

        /// <summary>
        /// Clears only a lease held by this caster, so it never wipes another player's lease.
        /// </summary>
        internal static void ClearLease(Player? caster, ZNetView? target)
        {
            if (caster == null || target == null || !target.IsValid() || !target.IsOwner()) return;
            if (target.GetZDO().GetLong(LeaseHolder, 0L) != caster.GetPlayerID()) return;
            target.GetZDO().Set(LeaseHolder, 0L);
            target.GetZDO().Set(LeaseUntil, 0L);
        }

        /// <summary>
        /// Players, building pieces, ships and carts are never grabbable. Characters must be alive,
        /// untamed, unattached and not bosses, and must be enemies or have aggravatable AI. Other
        /// bodies need an ItemDrop, TreeLog or IDestructible on the body itself. Kinematic bodies
        /// owned locally are rejected.
        /// </summary>
        internal static bool CanGrab(Player? caster, Rigidbody? body)
        {
            if (caster == null || body == null || !body.gameObject.activeInHierarchy || !HasAccess(body.worldCenterOfMass)) return false;
            ZNetView? target = body.GetComponent<ZNetView>() ?? body.GetComponentInParent<ZNetView>();
            if (target == null || !target.IsValid() || HasOtherLease(caster, body)) return false;
            if (body.GetComponentInParent<Player>() != null || body.GetComponentInParent<Piece>() != null
                || body.GetComponentInParent<Ship>() != null || body.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }
            Character? character = body.GetComponent<Character>() ?? body.GetComponentInParent<Character>();
            if (character != null)
            {
                if (character.IsDead() || character.IsTamed() || character.IsAttached()
                    || character.m_boss)
                {
                    return false;
                }
                BaseAI? ai = character.GetBaseAI();
                return BaseAI.IsEnemy(caster, character)
                    || (ai != null && ai.IsAggravatable());
            }
            if (body.isKinematic && target.IsOwner())
            {
                return false;
            }
            return body.GetComponent<ItemDrop>() != null || body.GetComponent<TreeLog>() != null
                || body.GetComponent<IDestructible>() != null;
        }

        /// <summary>
        /// Ward access is checked at the point of the collider nearest the caster. Building pieces
        /// can be hit only when IsCreator reports true.
        /// </summary>
        internal static bool CanHit(Player? caster, Collider? collider)
        {
            if (!CustomSpellUtility.CanDamage(caster, collider)
                || !HasAccess(collider!.ClosestPoint(caster!.GetCenterPoint())))
            {
                return false;
            }
            Piece? piece = collider.GetComponentInParent<Piece>();
            return piece == null || piece.IsCreator();
        }

        /// <summary>
        /// Deals the amount as blunt damage; trees and logs also take the same amount as chop. Tool
        /// tier 4 and push force 8 are fixed.
        /// </summary>
        internal static void Damage(Player? caster, Collider? collider, Vector3 point, Vector3 direction, float amount, TelekinesisSpellCastData castData)
        {
            if (amount <= 0f || !CanHit(caster, collider)) return;
            IDestructible? destructible = CustomSpellUtility.FindDestructible(collider);
            if (destructible == null) return;
            HitData hit = new HitData
            {
                m_point = point, m_dir = direction.normalized, m_hitCollider = collider,
                m_pushForce = 8f, m_toolTier = 4, m_dodgeable = true, m_blockable = true,
                m_skill = Skills.SkillType.ElementalMagic, m_skillLevel = castData.SkillLevel,
                m_itemWorldLevel = castData.ItemWorldLevel, m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage.m_blunt = amount;
            if (destructible is TreeBase || destructible is TreeLog) hit.m_damage.m_chop = amount;
            hit.SetAttacker(caster);
            destructible.Damage(hit);
        }

    }
}
