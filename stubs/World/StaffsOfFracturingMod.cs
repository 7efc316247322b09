// Stand-in for the Staffs of Fracturing mod: a plugin that registers its three staffs through Jotunn,
// cloned from the vanilla Staff of Fracturing.
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

[BepInPlugin("com.staffsoffracturing.valheim", "Staffs of Fracturing", "1.0.0")]
public class StaffsOfFracturingMod : BaseUnityPlugin
{
    private void Awake() => ItemManager.OnVanillaItemsAvailable += AddStaffs;

    private void OnDestroy() => ItemManager.OnVanillaItemsAvailable -= AddStaffs;

    private void AddStaffs()
    {
        foreach (string name in new[] { "StaffFracturingFrost", "StaffFracturingFlame", "StaffFracturingStorm" })
            ItemManager.Instance.AddItem(new CustomItem(name, "StaffClusterbomb", new ItemConfig { Name = "$item_" + name.ToLowerInvariant() }));
    }
}
