/*
 * Contract for a disposable custom spell: casting primary or secondary, per-tick updates, stopping
 * per player and playing visuals.
 */
using System;

namespace UniversalWand.Custom
{
    internal interface ICustomSpellModule : IDisposable
    {
        bool TryCast(CustomSpellContext context, bool secondary);
        void Tick(CustomSpellContext context);
        void Stop(Player player);
        void PlayVisual(CustomSpellVisual visual, Player caster);
    }
}
