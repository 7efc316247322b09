/*
 * Holds the data objects for custom spells. CustomSpellVisual describes one effect that is
 * published to the network and replayed by the controller's PlayVisual. CustomSpellContext is
 * built by the controller for each tick or cast, and gives a module the caster, aim, button state
 * and callbacks for eitr, permission, feedback, visuals and cast ids.
 */
using System;
using UnityEngine;

namespace UniversalWand.Custom
{
    internal sealed class CustomSpellVisual
    {
        internal CustomVisualKind Kind;
        internal int CastId;
        internal Vector3 Origin;
        internal Vector3 Direction;
        internal Vector3 Target;
        internal float Duration;
        internal float Magnitude;
        internal int Variant;
    }

    internal sealed class CustomSpellContext
    {
        internal Player Caster;
        internal ItemDrop.ItemData Wand;
        internal string ModeId;
        internal Vector3 Origin;
        internal Vector3 AimDirection;
        internal float DeltaTime;
        internal bool PrimaryHeld;
        internal bool SecondaryHeld;
        internal bool BlockHeld;
        /// <summary>
        /// Tick sets this from the input gate; contexts built for a cast keep the default true.
        /// </summary>
        internal bool GameplayInputAllowed = true;
        internal Func<float, bool> TrySpendEitr;
        /// <summary>
        /// Turns false after a session change or dispose, so lasting effects can check it before
        /// acting.
        /// </summary>
        internal Func<bool> IsAllowed;
        internal Action<string> Feedback;
        internal Action<CustomSpellVisual> PublishVisual;
        internal Func<int> NextCastId;
    }
}
