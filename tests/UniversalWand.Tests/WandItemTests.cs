/*
 * Boots the game and checks the registered wand prefab: its shared item data, single icon, tip
 * marker, mesh winding, crafting station and ingredient list. Crafting must then leave exactly one
 * item in the inventory, stamped with recipe revision 2.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace UniversalWand.Tests
{
    public class WandItemTests : GameTest
    {
        [Fact]
        public void TheWandIsRegisteredWithItsGaldrRecipeModelAndIconAndIsCraftable()
        {
            Boot();

            var prefab = ObjectDB.instance.GetItemPrefab("UniversalWand");
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$item_universalwand", shared.m_name);
            Assert.Equal((4, 200f, 50f), (shared.m_maxQuality, shared.m_maxDurability, shared.m_durabilityPerLevel));
            Assert.Single(shared.m_icons);
            Assert.NotNull(prefab.transform.Find("attach/UniversalWandModel/WandTip"));
            Mesh mesh = prefab.transform.Find("attach/UniversalWandModel").GetComponent<MeshFilter>().sharedMesh;
            Vector3[] corner = mesh.vertices;
            int[] face = mesh.triangles;
            // For a closed mesh with consistent winding, summing each triangle's scalar triple
            // product of its corners gives six times the signed volume; the test takes a positive
            // total to mean the faces point outward.
            double volume = 0;
            for (int i = 0; i < face.Length; i += 3) volume += Vector3.Dot(corner[face[i]], Vector3.Cross(corner[face[i + 1]], corner[face[i + 2]]));
            Assert.True(volume > 0, "the model's faces point outward");
            var recipe = ObjectDB.instance.GetRecipe("UniversalWand");
            Assert.Equal("$piece_magetable", recipe.m_craftingStation.m_name);
            // The ingredients are compared in order, as prefab name and amount.
            Assert.Equal(new[] { "RoundLog:10", "FineWood:5", "Silver:2", "BlackCore:1" },
                recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

            var wand = CraftWand();

            Assert.Same(wand, Player.GetInventory().GetAllItems().Single());
            Assert.Equal("$item_universalwand", wand.m_shared.m_name);
            // The crafted item carries the current recipe revision, which the refund rules compare
            // against.
            Assert.Equal("2", wand.m_customData["universalwand.recipe.revision"]);
        }
    }
}
