/*
 * Counts open crafting scopes per thread; while any scope is open, wand item data passed to
 * StampIfCreating gets the current recipe revision.
 */
using System;
using System.Collections.Generic;

namespace UniversalWand.Refunds;

internal static class WandCraftScope
{
    [ThreadStatic] private static int _depth;

    internal static IDisposable Enter()
    {
        _depth++;
        return new Scope();
    }

    internal static void StampIfCreating(bool isWand, IDictionary<string, string> data)
    {
        if (_depth > 0 && isWand) WandRefundPolicy.StampCurrentRecipe(data);
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // Stops a second Dispose from lowering the depth twice.
            if (_disposed) return;
            _disposed = true;
            _depth--;
        }
    }
}
