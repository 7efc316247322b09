/*
 * TryCast validates the request and raycasts for the aimed surface, then spends Eitr. It spawns a
 * LightningPendingStrike at the hit point and plays the visual. The pending strike waits out the
 * impact delay, rechecking every frame that its caster is alive, owning and allowed. It then
 * damages each distinct destructible within Radius that CanDamage accepts. LightningSpell keeps
 * lists of live strikes and visuals so Stop and Dispose can cancel them. LightningSpellTiming
 * turns an effect's age into per-phase reveal and opacity curves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniversalWand.Custom;

/// <summary>
/// The scripted Lightning Strike lifecycle. Eitr is spent once on the local
/// owning player, who also applies the 1.15s delayed hit; the visual is
/// played locally and published to other clients.
/// </summary>
internal sealed class LightningSpell : ICustomSpellModule, IDisposable
{
    internal const float EitrCost = 80f;
    internal const float BaseDamage = 650f;
    internal const float Range = 80f;
    internal const float Radius = 6f;

    /// <summary>
    /// Entries compare as null once their Unity objects are destroyed, so both lists are pruned
    /// before each add.
    /// </summary>
    private readonly List<LightningPendingStrike> _pending = new();
    private readonly List<LightningVisuals> _visuals = new();
    /// <summary>
    /// Set by Dispose; blocks further casts and visuals afterwards.
    /// </summary>
    private bool _disposed;

    public bool TryCast(CustomSpellContext context, bool secondary)
    {
        // Rejections here return false without feedback; the IsAllowed delegate is invoked last,
        // after the cheaper checks.
        if (_disposed
            || secondary
            || context == null
            || context.Caster == null
            || context.ModeId != "custom.lightning_strike"
            || !CustomSpellUtility.IsOwner(context.Caster)
            || context.IsAllowed == null
            || !context.IsAllowed())
        {
            return false;
        }

        // Aiming comes before spending, so a miss costs no Eitr.
        if (!TryAim(context, out Vector3 endpoint, out Vector3 normal))
        {
            context.Feedback?.Invoke("Aim at a surface or target.");
            return false;
        }

        if (context.TrySpendEitr == null || !context.TrySpendEitr(EitrCost))
            return false;

        // Direction carries the surface normal, not the aim direction; CastId falls back to 0 when
        // no NextCastId delegate is supplied.
        CustomSpellVisual visual = new()
        {
            Kind = CustomVisualKind.LightningStrike,
            CastId = context.NextCastId?.Invoke() ?? 0,
            Origin = context.Origin,
            Direction = normal,
            Target = endpoint,
            Duration = LightningSpellTiming.Lifetime,
            Magnitude = Radius,
            Variant = 1
        };

        // Damage is rolled once at cast time; with a factor of 0.8 every target later takes 520
        // lightning damage.
        float damage = BaseDamage
            * context.Caster.GetRandomSkillFactor(Skills.SkillType.ElementalMagic);
        float skill = context.Caster.GetSkillLevel(Skills.SkillType.ElementalMagic);
        // -1 marks a missing wand; Strike then falls back to the game's current world level.
        int worldLevel = context.Wand?.m_worldLevel ?? -1;

        // The strike lives on its own object at the endpoint, and Strike uses that transform's
        // position as the blast centre.
        GameObject owner = new("UniversalWandPendingLightning");
        owner.transform.position = endpoint;
        LightningPendingStrike pending =
            owner.AddComponent<LightningPendingStrike>();
        pending.Initialize(
            context.Caster,
            context.IsAllowed,
            damage,
            skill,
            worldLevel);
        _pending.RemoveAll(item => item == null);
        _pending.Add(pending);

        PlayVisual(visual, context.Caster);
        context.PublishVisual?.Invoke(visual);
        return true;
    }

    public void Tick(CustomSpellContext context)
    {
    }

    /// <summary>
    /// A null player clears everything; otherwise only strikes that now fail their allowance check
    /// are cancelled, and visuals keep playing.
    /// </summary>
    public void Stop(Player player)
    {
        if (player == null)
        {
            ClearEffects();
            return;
        }

        _pending.RemoveAll(pending => pending == null);
        foreach (LightningPendingStrike pending in _pending)
            pending.CancelIfNoLongerAllowed();
    }

    public void PlayVisual(CustomSpellVisual visual, Player caster)
    {
        if (_disposed
            || visual == null
            || visual.Kind != CustomVisualKind.LightningStrike)
        {
            return;
        }
        _visuals.RemoveAll(effect => effect == null);
        _visuals.Add(LightningVisuals.Play(visual.Target, visual.Direction));
    }

    public void Dispose()
    {
        // The flag is set before clearing, so nothing can be added while the lists are emptied.
        _disposed = true;
        ClearEffects();
    }

    private void ClearEffects()
    {
        foreach (LightningPendingStrike pending in _pending)
        {
            if (pending != null)
                pending.Cancel();
        }
        _pending.Clear();
        foreach (LightningVisuals visual in _visuals)
        {
            if (visual != null)
                visual.Cancel();
        }
        _visuals.Clear();
    }

    private static bool TryAim(
        CustomSpellContext context,
        out Vector3 point,
        out Vector3 normal)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        // Rejects aim vectors shorter than 0.1 (0.01 squared) before normalizing.
        if (context.AimDirection.sqrMagnitude < 0.01f)
            return false;

        int mask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid",
            "terrain",
            "vehicle",
            "character",
            "character_net",
            "character_ghost",
            "hitbox");
        RaycastHit[] hits = Physics.RaycastAll(
            context.Origin,
            context.AimDirection.normalized,
            Range,
            mask,
            QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits unordered; sorting nearest first makes the first acceptable hit
        // the closest one.
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            // Colliders under the caster's transform are skipped, so a ray starting inside the
            // caster's body passes through it.
            if (hit.collider == null
                || hit.collider.transform.IsChildOf(context.Caster.transform))
            {
                continue;
            }
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        return false;
    }
}

/// <summary>
/// One delayed strike: it waits ImpactTime, then hits once and destroys its own GameObject.
/// </summary>
internal sealed class LightningPendingStrike : MonoBehaviour
{
    private Player _caster;
    private Func<bool> _allowed;
    private float _damage;
    private float _skillLevel;
    private int _worldLevel;
    private float _strikeTime;
    /// <summary>
    /// Destroy takes effect at the end of the frame, so this flag stops Update from acting again
    /// after Cancel or the strike.
    /// </summary>
    private bool _finished;

    internal void Initialize(
        Player caster,
        Func<bool> allowed,
        float damage,
        float skillLevel,
        int worldLevel)
    {
        _caster = caster;
        _allowed = allowed;
        _damage = damage;
        _skillLevel = skillLevel;
        _worldLevel = worldLevel;
        // 1.15 seconds after the cast, which is where the blue-strike reveal finishes in
        // LightningSpellTiming.
        _strikeTime = Time.time + LightningSpellTiming.ImpactTime;
    }

    internal void CancelIfNoLongerAllowed()
    {
        if (!IsAllowed())
            Cancel();
    }

    internal void Cancel()
    {
        _finished = true;
        Destroy(gameObject);
    }

    private bool IsAllowed()
    {
        // The owner check restricts the damage to the owning client.
        return _caster != null
            && !_caster.IsDead()
            && CustomSpellUtility.IsOwner(_caster)
            && _allowed != null
            && _allowed();
    }

    private void Update()
    {
        if (_finished)
            return;
        if (!IsAllowed())
        {
            _finished = true;
            Destroy(gameObject);
            return;
        }
        if (Time.time < _strikeTime)
            return;

        // Marked finished before striking so an exception cannot cause a retry; finally destroys
        // the object either way.
        _finished = true;
        try
        {
            Strike();
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
        finally
        {
            Destroy(gameObject);
        }
    }

    private void Strike()
    {
        Vector3 center = transform.position;
        // Several colliders can belong to one target; the set ensures each destructible is damaged
        // once.
        HashSet<IDestructible> hit = new();
        Collider[] overlaps = Physics.OverlapSphere(
            center,
            LightningSpell.Radius,
            ~0,
            QueryTriggerInteraction.Ignore);
        bool raiseSkill = false;

        foreach (Collider target in overlaps)
        {
            if (target == null || !CustomSpellUtility.CanDamage(_caster, target))
                continue;
            IDestructible destructible =
                CustomSpellUtility.FindDestructible(target);
            if (destructible == null || !hit.Add(destructible))
                continue;

            Vector3 point = target.ClosestPoint(center);
            Vector3 direction = point - center;
            // A target whose closest point is the centre itself gets a downward direction instead
            // of a zero vector.
            if (direction.sqrMagnitude < 0.01f)
                direction = Vector3.down;

            HitData data = new()
            {
                m_point = point,
                m_dir = direction.normalized,
                m_hitCollider = target,
                m_pushForce = 45f,
                m_backstabBonus = 1f,
                m_dodgeable = true,
                m_blockable = true,
                m_ranged = true,
                m_ignorePVP = false,
                m_skill = Skills.SkillType.ElementalMagic,
                m_skillLevel = _skillLevel,
                m_itemLevel = 1,
                m_itemWorldLevel = (byte)(_worldLevel >= 0
                    ? _worldLevel
                    : global::Game.m_worldLevel),
                m_toolTier = 4,
                m_radius = LightningSpell.Radius,
                m_hitType = HitData.HitType.PlayerHit
            };
            data.m_damage.m_lightning = _damage;
            data.SetAttacker(_caster);
            destructible.Damage(data);
            // The skill rises by one step per strike, and only if at least one Character was
            // damaged.
            raiseSkill |= destructible is Character;
        }

        if (raiseSkill)
            _caster.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
    }
}

internal static class LightningSpellTiming
{
    /// <summary>
    /// Timeline in seconds from the cast: the purple circle reveals after 0.50, the blue bolt runs
    /// from 1.05 to impact at 1.15, red starts at 1.20, and everything ends at 2.05.
    /// </summary>
    internal const float CircleDuration = .50f;
    internal const float BlueStart = 1.05f;
    internal const float ImpactTime = 1.15f;
    internal const float RedStart = 1.20f;
    internal const float Lifetime = 2.05f;

    /// <summary>
    /// Linear 0-to-1 ramps: purple over 0.30 s after 0.50 plus stagger, blue over 0.10 s, others
    /// over 0.22 s after 1.20 plus stagger. Purple at age 0.65 with no stagger gives 0.15 / 0.30 =
    /// 0.5.
    /// </summary>
    internal static float Reveal(
        LightningPhase phase,
        float age,
        float stagger = 0f)
    {
        return phase switch
        {
            LightningPhase.PurpleGathering =>
                Clamp01((age - CircleDuration - stagger) / .30f),
            LightningPhase.BlueStrike =>
                Clamp01((age - BlueStart) / (ImpactTime - BlueStart)),
            _ => Clamp01((age - RedStart - stagger) / .22f)
        };
    }

    /// <summary>
    /// Purple reaches full strength at half reveal and fades out between ages 1.00 and 1.25. Blue
    /// fades over 0.34 s ending at 1.57; at age 1.30 that is 0.27 / 0.34 ≈ 0.79. Red fades over the
    /// last 0.55 s.
    /// </summary>
    internal static float Opacity(
        LightningPhase phase,
        float age,
        float stagger = 0f)
    {
        float reveal = Reveal(phase, age, stagger);
        // Zero before the phase begins or once the lifetime ends.
        if (reveal <= 0f || age >= Lifetime)
            return 0f;
        return phase switch
        {
            LightningPhase.PurpleGathering =>
                Clamp01(reveal * 2f) * Clamp01((CircleDuration + .75f - age) / .25f),
            LightningPhase.BlueStrike =>
                Clamp01((ImpactTime + .42f - age) / .34f),
            _ => Clamp01(reveal * 3f) * Clamp01((Lifetime - age) / .55f)
        };
    }

    private static float Clamp01(float value) =>
        Math.Max(0f, Math.Min(1f, value));
}
