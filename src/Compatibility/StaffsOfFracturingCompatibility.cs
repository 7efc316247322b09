/*
 * Registers one spell for each of the three staff prefabs of the Staffs of Fracturing plugin in a
 * SpellRegistry, but only when that plugin's GUID appears in Chainloader.PluginInfos. TryRegister
 * skips a staff whose spell ID or source prefab the registry already knows. It warns about and
 * skips a staff whose prefab ObjectDB lacks. A repeated call therefore adds only what is still
 * missing. The names that were added are logged together in one info line.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UniversalWand.Core;
using UniversalWand.Game;

namespace UniversalWand.Compatibility;

/// <summary>Adds the Staffs of Fracturing mod's staffs to the wand's fracturing group when that mod is loaded.</summary>
internal sealed class StaffsOfFracturingCompatibility
{
    internal const string PluginGuid = "com.staffsoffracturing.valheim";

    private static readonly (string Prefab, string Id, string Name, float Red, float Green, float Blue)[] Staffs =
    {
        ("StaffFracturingFrost", "fracturing.frost", "Staff of Frost Fracturing", 0.55f, 0.85f, 1f),
        ("StaffFracturingFlame", "fracturing.flame", "Staff of Flame Fracturing", 1f, 0.35f, 0.1f),
        ("StaffFracturingStorm", "fracturing.storm", "Staff of Storm Fracturing", 0.7f, 0.6f, 1f)
    };

    internal void TryRegister(SpellRegistry registry, ObjectDB objectDb, Action<string> logInfo, Action<string> logWarning)
    {
        // A null registry or ObjectDB, or the plugin being absent, registers nothing and logs
        // nothing.
        if (registry == null || objectDb == null || !Chainloader.PluginInfos.ContainsKey(PluginGuid)) return;
        var added = new List<string>();
        for (int i = 0; i < Staffs.Length; i++)
        {
            var staff = Staffs[i];
            if (registry.TryGet(staff.Id, out _) || registry.TryGetSource(staff.Prefab, out _)) continue;
            if (objectDb.GetItemPrefab(staff.Prefab) == null)
            {
                logWarning?.Invoke("Staffs of Fracturing is loaded but its staff is missing from ObjectDB: " + staff.Prefab);
                continue;
            }
            // 31 + i gives 31, 32 and 33 in table order, so reordering Staffs changes these
            // values.
            registry.Register(new SpellDefinition(staff.Id, staff.Prefab, staff.Name, -1, VanillaSpellCatalog.FracturingGroup,
                31 + i, staff.Red, staff.Green, staff.Blue, SpellUnlockPolicy.SourceWeapon, SpellCastStyle.Projectile,
                VanillaSpellCatalog.FracturingGroup, PluginGuid));
            added.Add(staff.Name);
        }
        if (added.Count > 0) logInfo?.Invoke("Registered Staffs of Fracturing spells: " + string.Join(", ", added) + ".");
    }
}
