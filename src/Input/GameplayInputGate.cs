/*
 * Answers whether a player currently takes gameplay input by calling the player's TakeInput method
 * through a delegate that is bound by reflection once, on first use.
 */
using System;
using System.Reflection;

namespace UniversalWand.Input;

/// <summary>Checks whether the player currently accepts gameplay input.</summary>
internal sealed class GameplayInputGate
{
    /// <summary>
    /// Lazy in its default thread mode caches an exception thrown by the factory, so after a failed
    /// bind every later Allows call rethrows the MissingMethodException.
    /// </summary>
    private readonly Lazy<Func<Player, bool>> _takeInput = new Lazy<Func<Player, bool>>(BindTakeInput);

    internal bool Allows(Player player)
    {
        // A null player returns false without triggering the binding.
        return player != null && _takeInput.Value(player);
    }

    private static Func<Player, bool> BindTakeInput()
    {
        MethodInfo method = typeof(Player).GetMethod(
            "TakeInput",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            Type.EmptyTypes,
            null);
        if (method == null || method.ReturnType != typeof(bool))
        {
            throw new MissingMethodException("Valheim Player.TakeInput() is unavailable; spell selection is disabled while gameplay input cannot be checked.");
        }

        try
        {
            return (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), method);
        }
        catch (ArgumentException)
        {
            // Falls back to slower reflective invocation when a direct open-instance delegate
            // cannot be created.
            return player => (bool)method.Invoke(player, null);
        }
        catch (MemberAccessException)
        {
            return player => (bool)method.Invoke(player, null);
        }
    }
}
