// Stand-in for BepInEx.Configuration.ConfigDefinition/ConfigDescription/AcceptableValueBase/SettingChangedEventArgs.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section), "[]=");
            Check(key, nameof(key), "[]=");
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        // Names must survive the "[Section]" / "Key = value" file format unchanged.
        private static void Check(string value, string name, string forbidden)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value)
                throw new ArgumentException("Config " + name + " must not start or end with whitespace: '" + value + "'", name);
            // This stub rejects line breaks, '=', '[' and ']', and it lets tabs, backslashes and
            // quote marks through; BepInEx's own check also rejects tabs, backslashes and both
            // quote marks.
            if (value.IndexOfAny(("\r\n" + forbidden).ToCharArray()) >= 0)
                throw new ArgumentException("Config " + name + " contains a character not allowed in a config file (line break or one of " + forbidden + "): '" + value + "'", name);
            if (value.StartsWith("#", StringComparison.Ordinal))
                throw new ArgumentException("Config " + name + " must not start with '#': '" + value + "'", name);
        }

        public bool Equals(ConfigDefinition other) =>
            !ReferenceEquals(other, null) &&
            string.Equals(Section, other.Section, StringComparison.Ordinal) &&
            string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            unchecked
            {
                return StringComparer.Ordinal.GetHashCode(Section) * 397 ^ StringComparer.Ordinal.GetHashCode(Key);
            }
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) =>
            ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>Base of value-range descriptions; only used to type ConfigDescription's parameter here.</summary>
    public abstract class AcceptableValueBase
    {
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
