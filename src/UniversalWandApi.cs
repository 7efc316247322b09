/*
 * Static entry point that adds spell definitions to the registry set by Initialize and then raises
 * SpellRegistered; before Initialize, RegisterSpell returns false.
 */
using System;
using UniversalWand.Core;

namespace UniversalWand
{
    public static class UniversalWandApi
    {
        public const int ApiVersion = 1;

        private static SpellRegistry _registry;

        public static event Action<SpellDefinition> SpellRegistered;

        internal static void Initialize(SpellRegistry registry)
        {
            _registry = registry;
        }

        public static bool RegisterSpell(SpellDefinition definition)
        {
            if (_registry == null)
            {
                return false;
            }

            _registry.Register(definition);
            // Copying the event to a local means an unsubscribe after the null check cannot cause
            // a null invocation.
            Action<SpellDefinition> registered = SpellRegistered;

            if (registered != null)
            {
                registered(definition);
            }

            return true;
        }
    }
}
