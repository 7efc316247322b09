/*
 * Implements a telekinesis spell. A secondary cast grabs a rigidbody and holds it at a point ahead
 * of the caster's eyes, a primary cast throws the held or aimed-at body, and holding drains eitr
 * each tick. TelekinesisSpell owns the current TelekinesisSpellHold, the TelekinesisSpellFollow
 * that computes where the body should float, a gesture tracker, and lists of impact monitors and
 * visual pulses that it cancels on Dispose. TryCast starts actions and Tick advances an existing
 * hold; Release and ClearReleasedHold reset hold, follow and gesture state together.
 * TelekinesisSpellCastData snapshots the caster's skill for impact damage.
 */
namespace UniversalWand.Custom
{
    /// <summary>
    /// Immutable snapshot of skill and world level, taken when an impact monitor is created. The
    /// constructor clamps the skill factor to 0..1 and the skill level to at least 0, mapping NaN
    /// or infinity to 0.
    /// </summary>
    internal readonly struct TelekinesisSpellCastData
    {
        internal float SkillFactor { get; }
        internal float SkillLevel { get; }
        internal byte ItemWorldLevel { get; }

        internal TelekinesisSpellCastData(float skillFactor, float skillLevel, byte itemWorldLevel)
        {
            SkillFactor = Finite(skillFactor) ? System.Math.Max(0f, System.Math.Min(1f, skillFactor)) : 0f;
            SkillLevel = Finite(skillLevel) ? System.Math.Max(0f, skillLevel) : 0f;
            ItemWorldLevel = itemWorldLevel;
        }

        /// <summary>
        /// Returns zero below a speed of 4. Otherwise it is speed² × 0.2, capped at 160, then
        /// raised by up to 50% with skill. At speed 20 that is 80, or 120 with full skill. The cap
        /// is reached near speed 28.3, so a body moving at ThrowSpeed 32 yields 160 to 240.
        /// </summary>
        internal float DamageAtSpeed(float speed)
        {
            if (!Finite(speed) || speed < 4f) return 0f;
            return System.Math.Min(
                160f,
                speed * speed * 0.2f)
                * (1f + SkillFactor * 0.5f);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Tracks the distance and extra elevation of one hold, and turns the caster's eye point and
    /// aim into the anchor the held body is pulled toward.
    /// </summary>
    internal sealed class TelekinesisSpellFollow
    {
        internal const float MinimumDistance = 2.5f;
        internal const float RaiseSpeed = 3f;
        /// <summary>
        /// Extra lift added on top of the aim pitch, at most 25 degrees.
        /// </summary>
        internal const float MaximumElevation = 25f * UnityEngine.Mathf.Deg2Rad;
        /// <summary>
        /// Stopping pitch just short of vertical keeps the flat direction contributing to the
        /// anchor.
        /// </summary>
        private const float MaximumPitch = 89.5f * UnityEngine.Mathf.Deg2Rad;
        /// <summary>
        /// Last usable horizontal and full aim directions. A zero, non-finite or vertical aim
        /// reuses them; both start facing +Z.
        /// </summary>
        private UnityEngine.Vector3 _flatDirection = new UnityEngine.Vector3(0f, 0f, 1f);
        private UnityEngine.Vector3 _lastAim = new UnityEngine.Vector3(0f, 0f, 1f);

        internal float Distance { get; private set; }
        internal float Elevation { get; private set; }

        internal TelekinesisSpellFollow(float distance)
        {
            // Starts at the body's distance when grabbed, clamped to 2.5..AcquireRange. A
            // non-finite distance starts at the minimum.
            Distance = Finite(distance)
                ? Clamp(distance, MinimumDistance, TelekinesisSpell.AcquireRange)
                : MinimumDistance;
        }

        internal void Move(bool pull, bool raise, float deltaTime)
        {
            // The step is limited to 0.1 s so a frame hitch cannot move the target far in one
            // tick.
            float seconds = Finite(deltaTime) ? Clamp(deltaTime, 0f, 0.1f) : 0f;
            // Pulling closes at MoveSpeed, for example 6 × 0.05 s = 0.3 units per tick, and stops
            // at MinimumDistance.
            if (pull) Distance = System.Math.Max(MinimumDistance, Distance - TelekinesisSpell.MoveSpeed * seconds);
            // Raising adds RaiseSpeed / Distance radians per second, so the anchor climbs about 3
            // units per second along its arc at any distance. At a distance of 10 that is 0.3
            // rad/s, which reaches the 25° cap in under 1.5 s.
            if (raise) Elevation = System.Math.Min(
                MaximumElevation,
                Elevation + RaiseSpeed / Distance * seconds);
        }

        /// <summary>
        /// Takes the aim's pitch as asin of its y and adds Elevation, clamped just short of
        /// vertical. It then places the anchor Distance along the flat direction tilted to that
        /// pitch. A level aim with Elevation 0.2 and Distance 10 gives about 9.8 forward and 2.0 up
        /// from center.
        /// </summary>
        internal UnityEngine.Vector3 Anchor(UnityEngine.Vector3 center, UnityEngine.Vector3 aim)
        {
            if (Finite(aim.x) && Finite(aim.y) && Finite(aim.z) && aim.magnitude > 0.0001f)
                _lastAim = aim.normalized;
            UnityEngine.Vector3 flat = new UnityEngine.Vector3(_lastAim.x, 0f, _lastAim.z);
            if (flat.magnitude > 0.0001f) _flatDirection = flat.normalized;
            float pitch = (float)System.Math.Asin(Clamp(_lastAim.y, -1f, 1f));
            pitch = Clamp(pitch + Elevation, -MaximumPitch, MaximumPitch);
            UnityEngine.Vector3 direction = _flatDirection * (float)System.Math.Cos(pitch)
                + UnityEngine.Vector3.up * (float)System.Math.Sin(pitch);
            return center + direction * Distance;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static float Clamp(float value, float min, float max)
        {
            return System.Math.Max(min, System.Math.Min(max, value));
        }
    }

    internal sealed class TelekinesisSpell : ICustomSpellModule, System.IDisposable
    {
        /// <summary>
        /// Sphere-cast reach for grabbing, and also the largest follow distance.
        /// </summary>
        internal const float AcquireRange = 28f;
        internal const float AcquireEitr = 10f;
        internal const float HoldEitrPerSecond = 2f;
        internal const float ThrowEitr = 15f;
        internal const float MoveSpeed = 6f;
        /// <summary>
        /// Launch speed of a throw. Tick also uses it as the largest body-to-caster distance before
        /// a hold breaks.
        /// </summary>
        internal const float ThrowSpeed = 32f;

        private readonly System.Collections.Generic.List<TelekinesisSpellImpact> _throws =
            new System.Collections.Generic.List<TelekinesisSpellImpact>();
        private readonly System.Collections.Generic.List<TelekinesisSpellPulse> _pulses =
            new System.Collections.Generic.List<TelekinesisSpellPulse>();
        /// <summary>
        /// Interprets the secondary input; Tick acts on its Release and Raise results.
        /// </summary>
        private readonly TelekinesisSpellGesture _gesture = new TelekinesisSpellGesture();
        private TelekinesisSpellHold _hold;
        private TelekinesisSpellFollow _follow;
        /// <summary>
        /// The latest context from TryCast or Tick, used by Release when it is called from Stop or
        /// a gesture release.
        /// </summary>
        private CustomSpellContext _context;
        private bool _disposed;

        /// <summary>
        /// Rejects the cast when disposed, not allowed, input is blocked or the mode differs. A
        /// primary cast always goes to Throw. A secondary cast acquires only when nothing is held,
        /// then starts the gesture, told whether this press did the grab.
        /// </summary>
        public bool TryCast(CustomSpellContext context, bool secondary)
        {
            if (_disposed || !Allowed(context) || !context.GameplayInputAllowed ||
                context.ModeId != "custom.telekinesis") return false;
            _context = context;
            // Drops a hold whose component has released itself, so the checks below see no hold.
            ClearReleasedHold();
            if (!secondary) return Throw(context);
            bool acquiring = _hold == null;
            if (acquiring && !Acquire(context)) return false;
            _gesture.Begin(acquiring);
            return true;
        }

        public void Tick(CustomSpellContext context)
        {
            if (_disposed) return;
            _context = context;
            // Monitors whose objects were destroyed compare equal to null and are pruned.
            _throws.RemoveAll(item => item == null);
            ClearReleasedHold();
            if (_hold == null) return;
            // The hold ends when permission is lost, the mode changes or the context's caster is
            // not the one who grabbed.
            if (!Allowed(context) || context.ModeId != "custom.telekinesis" || _hold.Caster != context.Caster)
            {
                Release(); return;
            }
            // The delta is clamped to 0..0.1 s and used for the gesture, the eitr drain and
            // movement alike.
            float seconds = UnityEngine.Mathf.Clamp(context.DeltaTime, 0f, 0.1f);
            TelekinesisSecondaryAction action = _gesture.Tick(
                context.SecondaryHeld, context.GameplayInputAllowed, seconds);
            if (action == TelekinesisSecondaryAction.Release)
            {
                // A gesture release keeps the body's current velocity under an impact monitor, so
                // a swing can deal damage.
                Release(monitorSwing: true);
                return;
            }
            // The drain is HoldEitrPerSecond × seconds, for example 2 × 0.05 = 0.1 eitr this tick;
            // failing to pay ends the hold.
            if (!context.TrySpendEitr(HoldEitrPerSecond * seconds))
            {
                context.Feedback?.Invoke("Not enough eitr to hold the target.");
                Release();
                return;
            }
            // Holding block pulls the target closer, and the Raise action lifts it.
            _follow.Move(context.GameplayInputAllowed && context.BlockHeld,
                action == TelekinesisSecondaryAction.Raise, seconds);
            UnityEngine.Vector3 anchor = _follow.Anchor(context.Caster.GetEyePoint(), context.AimDirection);
            // Breaks the hold if the body is gone, if its centre of mass is more than ThrowSpeed
            // (32) units from the caster's centre, or if the anchor fails
            // TelekinesisSpellTargets.HasAccess.
            if (_hold.Body == null || UnityEngine.Vector3.Distance(_hold.Body.worldCenterOfMass,
                    context.Caster.GetCenterPoint()) > ThrowSpeed || !TelekinesisSpellTargets.HasAccess(anchor))
            {
                Release();
                return;
            }
            _hold.Refresh(anchor, seconds);
        }

        /// <summary>
        /// Eitr is spent only after a target is found, and ownership is claimed before the hold
        /// component is added. A body still carrying an impact monitor from an earlier throw has it
        /// cancelled, so it can be caught in flight.
        /// </summary>
        private bool Acquire(CustomSpellContext context)
        {
            UnityEngine.Rigidbody body = FindTarget(context);
            if (body == null || !context.TrySpendEitr(AcquireEitr)) return false;
            ZNetView view = body.GetComponent<ZNetView>() ?? body.GetComponentInParent<ZNetView>();
            view.ClaimOwnership();
            TelekinesisSpellImpact thrown = body.GetComponent<TelekinesisSpellImpact>();
            if (thrown != null) thrown.Cancel();
            _follow = new TelekinesisSpellFollow(
                UnityEngine.Vector3.Distance(body.worldCenterOfMass, context.Caster.GetEyePoint()));
            _hold = body.gameObject.AddComponent<TelekinesisSpellHold>();
            // The first anchor comes from the new follow, so the hold starts with a target point
            // at the grab distance.
            _hold.Initialize(context.Caster, body, view,
                _follow.Anchor(context.Caster.GetEyePoint(), context.AimDirection), context.IsAllowed);
            Emit(context, CustomVisualKind.TelekinesisGrab, body.worldCenterOfMass,
                UnityEngine.Vector3.up, 0.5f);
            return true;
        }

        /// <summary>
        /// Sphere-casts with radius 0.2 along the aim and checks hits nearest first, because
        /// SphereCastAll returns them in no guaranteed order. Hits on the caster are skipped, but
        /// the first other hit decides. If that hit is not grabbable or is already held, the search
        /// stops with feedback instead of looking further.
        /// </summary>
        private UnityEngine.Rigidbody FindTarget(CustomSpellContext context)
        {
            UnityEngine.RaycastHit[] hits = UnityEngine.Physics.SphereCastAll(
                context.Origin, 0.2f, context.AimDirection.normalized, AcquireRange, UnityEngine.Physics.DefaultRaycastLayers,
                UnityEngine.QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (UnityEngine.RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == context.Caster) continue;
                UnityEngine.Rigidbody body = hit.rigidbody;
                if (body == null || !TelekinesisSpellTargets.CanGrab(context.Caster, body))
                {
                    context.Feedback?.Invoke("Aim at an enemy, loose item, or movable log.");
                    return null;
                }
                if (body.GetComponent<TelekinesisSpellHold>() != null ||
                    TelekinesisSpellTargets.HasOtherLease(context.Caster, body))
                {
                    context.Feedback?.Invoke("That target is already being held.");
                    return null;
                }
                return body;
            }
            context.Feedback?.Invoke("No movable target in range.");
            return null;
        }

        /// <summary>
        /// Throws the held body or, with nothing held, whatever FindTarget picks, so a throw needs
        /// no prior grab. Eitr is charged before ownership is claimed, so a failed payment leaves
        /// the hold and the body untouched.
        /// </summary>
        private bool Throw(CustomSpellContext context)
        {
            UnityEngine.Rigidbody body = _hold != null ? _hold.Body : FindTarget(context);
            if (body == null || !TelekinesisSpellTargets.CanGrab(context.Caster, body)) return false;
            ZNetView view = body.GetComponent<ZNetView>() ?? body.GetComponentInParent<ZNetView>();
            if (!context.TrySpendEitr(ThrowEitr)) return false;
            view.ClaimOwnership();
            // Releases without the release visual because the throw emits its own. This also stops
            // the hold steering the body before the impact monitor is attached.
            Release(false);
            AddImpactMonitor(context, body, view,
                context.AimDirection.normalized * ThrowSpeed + UnityEngine.Vector3.up * 1.5f, false);
            Emit(context, CustomVisualKind.TelekinesisThrow, body.worldCenterOfMass, context.AimDirection, 0.45f);
            return true;
        }

        /// <summary>
        /// Keeps at most one impact monitor per body by cancelling any existing one. It snapshots
        /// ElementalMagic skill and the world level, preferring the wand's level over the game's.
        /// preserveVelocity is true for swings and false for throws.
        /// </summary>
        private void AddImpactMonitor(CustomSpellContext context, UnityEngine.Rigidbody body,
            ZNetView view, UnityEngine.Vector3 launch, bool preserveVelocity)
        {
            TelekinesisSpellImpact old = body.GetComponent<TelekinesisSpellImpact>();
            if (old != null) old.Cancel();
            TelekinesisSpellImpact monitor = body.gameObject.AddComponent<TelekinesisSpellImpact>();
            TelekinesisSpellCastData data = new TelekinesisSpellCastData(
                context.Caster.GetSkillFactor(Skills.SkillType.ElementalMagic),
                context.Caster.GetSkillLevel(Skills.SkillType.ElementalMagic),
                (byte)(context.Wand != null ? context.Wand.m_worldLevel : global::Game.m_worldLevel));
            monitor.Initialize(context.Caster, body, view, launch, context.IsAllowed, data, preserveVelocity);
            _throws.Add(monitor);
        }

        /// <summary>
        /// Gesture and follow are reset even when nothing is held. The effect point is read before
        /// the hold releases, falling back to the anchor when the body is gone. With monitorSwing,
        /// an owned, non-kinematic body that can still be grabbed gets a monitor carrying its
        /// current velocity.
        /// </summary>
        private void Release(bool visual = true, bool monitorSwing = false)
        {
            _gesture.Cancel();
            _follow = null;
            if (_hold == null) return;
            UnityEngine.Rigidbody body = _hold.Body;
            UnityEngine.Vector3 point = _hold.Body != null ? _hold.Body.worldCenterOfMass : _hold.Anchor;
            _hold.Release();
            _hold = null;
            if (monitorSwing && body != null && Allowed(_context) &&
                TelekinesisSpellTargets.CanGrab(_context.Caster, body))
            {
                ZNetView view = body.GetComponent<ZNetView>() ?? body.GetComponentInParent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner() && !body.isKinematic)
                    AddImpactMonitor(_context, body, view, body.linearVelocity, true);
            }
            if (visual && _context != null && _context.Caster != null)
                Emit(_context, CustomVisualKind.TelekinesisRelease, point, UnityEngine.Vector3.up, 0.25f);
        }

        /// <summary>
        /// Treats a missing hold and a self-released hold the same way, clearing follow and gesture
        /// state with it.
        /// </summary>
        private void ClearReleasedHold()
        {
            if (_hold == null || _hold.IsReleased)
            {
                _hold = null;
                _follow = null;
                _gesture.Cancel();
            }
        }

        /// <summary>
        /// Each effect gets a new cast id. It plays locally through PlayVisual, then goes to
        /// PublishVisual when that is set.
        /// </summary>
        private void Emit(CustomSpellContext context, CustomVisualKind kind,
            UnityEngine.Vector3 point, UnityEngine.Vector3 direction, float duration)
        {
            CustomSpellVisual visual = new CustomSpellVisual {
                Kind = kind,
                CastId = context.NextCastId(),
                Origin = point,
                Target = point,
                Direction = direction,
                Duration = duration,
                Magnitude = 1f
            };
            PlayVisual(visual, context.Caster);
            context.PublishVisual?.Invoke(visual);
        }

        /// <summary>
        /// Releases with the release visual and forgets the context.
        /// </summary>
        public void Stop(Player player)
        {
            Release();
            _context = null;
        }

        /// <summary>
        /// Ignores other visual kinds and does nothing after Dispose. The duration is clamped to
        /// 0.1..1 s, and the pulse is told whether the visual is a throw.
        /// </summary>
        public void PlayVisual(CustomSpellVisual visual, Player caster)
        {
            if (_disposed || visual == null || (visual.Kind != CustomVisualKind.TelekinesisGrab &&
                visual.Kind != CustomVisualKind.TelekinesisThrow &&
                visual.Kind != CustomVisualKind.TelekinesisRelease)) return;
            UnityEngine.GameObject host = new UnityEngine.GameObject("UniversalWand_TelekinesisPulse");
            host.transform.position = visual.Origin;
            _pulses.RemoveAll(item => item == null);
            TelekinesisSpellPulse pulse = host.AddComponent<TelekinesisSpellPulse>();
            pulse.Initialize(UnityEngine.Mathf.Clamp(visual.Duration, 0.1f, 1f),
                visual.Kind == CustomVisualKind.TelekinesisThrow);
            _pulses.Add(pulse);
        }

        /// <summary>
        /// Idempotent. It releases without a visual, cancels the monitors and pulses still alive,
        /// and drops the context; TryCast, Tick and PlayVisual return early afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Release(false);
            foreach (TelekinesisSpellImpact monitor in _throws)
                if (monitor != null) monitor.Cancel();
            _throws.Clear();
            foreach (TelekinesisSpellPulse pulse in _pulses)
                if (pulse != null) pulse.Cancel();
            _pulses.Clear();
            _context = null;
        }

        /// <summary>
        /// True only for a non-null context whose caster passes CustomSpellUtility.IsOwner and
        /// whose IsAllowed delegate exists and returns true.
        /// </summary>
        private static bool Allowed(CustomSpellContext context)
        {
            return context != null && CustomSpellUtility.IsOwner(context.Caster) &&
                context.IsAllowed != null && context.IsAllowed();
        }
    }
}
