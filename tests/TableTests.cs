/*
 * Tests the enchanting table and its four boss-themed station extensions as built by
 * CustomEnchantingTable, running inside the HostTest scene with its Place and Frame helpers. They
 * check the registered table prefab's model, station values, icon, recipe and hammer entry, and
 * its fallback to a workbench clone. They also check the extensions' station link, the distances
 * at which they raise the table level, and how their parts animate as a function of time. One test
 * checks that a missing embedded mesh is only logged. The static m_enchantingTablePrefab is
 * shared, so the fallback test rebuilds it before it returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace WeaponAttributesMod.Tests
{
    public class TableTests : HostTest
    {
        /// <summary>
        /// Prefab names of the four extensions that the J3 loop checks one by one.
        /// </summary>
        private static readonly string[] s_extensions = { "piece_enchant_ext_elder", "piece_enchant_ext_bonemass", "piece_enchant_ext_moder", "piece_enchant_ext_yagluth" };

        /// <summary>
        /// Walks every transform under root, inactive ones too because of the true argument, and
        /// keeps names starting with "Part_" in hierarchy order; J2 compares that order exactly.
        /// </summary>
        private static string[] PartNames(GameObject root)
        {
            return root.GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(n => n.StartsWith("Part_")).ToArray();
        }

        [Fact]
        public void J2_TableIsAStationWithItsOwnModelIconAndRecipe()
        {
            GameObject table = PrefabManager.Instance.GetPrefab("piece_enchanting_table");
            // Assert.Same requires the manager's prefab to be the very object held in the static
            // field.
            Assert.Same(CustomEnchantingTable.m_enchantingTablePrefab, table);
            Assert.NotNull(table.transform.Find("artisan_model"));

            CraftingStation station = table.GetComponent<CraftingStation>();
            Assert.Equal("Enchanting Table", station.m_name);
            Assert.Equal(10f, station.m_rangeBuild);
            Assert.Equal(2.8f, station.m_useDistance);

            // The cloned artisan model stays in the hierarchy with its collider and renderer
            // turned off, while the PlayerBase collider stays on.
            Transform vanilla = table.transform.Find("artisan_model");
            Assert.False(vanilla.GetComponent<BoxCollider>().enabled);
            Assert.False(vanilla.GetComponent<MeshRenderer>().enabled);
            Assert.True(table.transform.Find("PlayerBase").GetComponent<BoxCollider>().enabled);

            Transform model = table.transform.Find("BossSoulForgeModel");
            // Counts inactive children too, so exactly three box colliders must exist anywhere
            // under the custom model.
            Assert.Equal(3, model.GetComponentsInChildren<BoxCollider>(true).Length);
            Assert.NotNull(model.Find("SoulBrazierLight").GetComponent<Light>());
            Assert.Equal(new[] { "Part_DarkYggdrasilWood", "Part_GlowingSoulCrystal" }, PartNames(table));
            Transform crystal = model.Find("Part_GlowingSoulCrystal");
            // The crystal is expected to be a mesh of exactly three vertices with a 64-pixel-wide
            // emissive texture.
            Assert.Equal(3, crystal.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
            Material material = crystal.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("GlowingSoulCrystal", material.name);
            Assert.Equal(64, material.mainTexture.width);
            Assert.True(material.IsKeywordEnabled("_EMISSION"));

            Piece piece = table.GetComponent<Piece>();
            Assert.Equal("Enchanting Table", piece.m_name);
            Assert.Equal(8, piece.m_icon.texture.width);
            Assert.Equal(Piece.PieceCategory.Crafting, piece.m_category);
            // Recipe item names must match in this order, not just as a set.
            Assert.Equal(new[] { "RoundLog", "Tin", "SurtlingCore", "Stone" }, piece.m_resources.Select(r => r.m_resItem.name));
            Assert.Contains(table, PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces);
        }

        [Fact]
        public void TableIsClonedFromTheWorkbenchWhenTheArtisanStationIsMissing()
        {
            // Removing the artisan station from ZNetScene forces registration down the workbench
            // path. The finally block puts it back, clears the static prefab and registers again,
            // so tests run later see the artisan-based table.
            GameObject artisan = ZNetScene.instance.GetPrefab("piece_artisanstation");
            ZNetScene.instance.m_prefabs.Remove(artisan);
            try
            {
                CustomEnchantingTable.m_enchantingTablePrefab = null;
                CustomEnchantingTable.RegisterCustomTable();
                Assert.NotNull(CustomEnchantingTable.m_enchantingTablePrefab.transform.Find("workbench_model"));
            }
            finally
            {
                ZNetScene.instance.m_prefabs.Add(artisan);
                CustomEnchantingTable.m_enchantingTablePrefab = null;
                CustomEnchantingTable.RegisterCustomTable();
            }
        }

        [Fact]
        public void J3_FourExtensionsRaiseTheTableOnlyWithinSixMetres()
        {
            // Each extension must point at a station named "Enchanting Table", reach at most 6 m,
            // and use the table's own CraftingStation object as its piece station.
            foreach (string name in s_extensions)
            {
                GameObject ext = PrefabManager.Instance.GetPrefab(name);
                StationExtension se = ext.GetComponent<StationExtension>();
                Assert.Equal("Enchanting Table", se.m_craftingStation.m_name);
                Assert.Equal(6f, se.m_maxStationDistance);
                Assert.True(ext.GetComponent<BoxCollider>().enabled);
                Assert.NotNull(ext.GetComponentInChildren<Light>(true));
                Assert.True(PartNames(ext).Length >= 4);
                Piece piece = ext.GetComponent<Piece>();
                Assert.NotNull(piece.m_icon);
                Assert.Equal(4, piece.m_resources.Length);
                Assert.Same(CustomEnchantingTable.m_enchantingTablePrefab.GetComponent<CraftingStation>(), piece.m_craftingStation);
            }

            GameObject yagluth = PrefabManager.Instance.GetPrefab("piece_enchant_ext_yagluth");
            Assert.NotNull(yagluth.GetComponentInChildren<YagluthFireLightFlicker>(true).m_light);
            Transform fire = yagluth.GetComponentsInChildren<Transform>(true).Single(t => t.name == "YagluthRealAnimatedFireFX");
            // The recoloured yagluth flame must not leak into the ground torch's shared flame
            // material, whose tint is still expected to be default.
            Assert.Equal(new Color(0.88f, 0.12f, 0.48f, 1f), fire.Find("flames").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_TintColor"));
            Assert.False(fire.Find("wood").GetComponent<MeshRenderer>().enabled);
            Material torchFlame = PrefabManager.Instance.GetPrefab("piece_groundtorch_wood").transform.Find("_enabled/flames").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(default(Color), torchFlame.GetColor("_TintColor"));

            // The table at the origin starts at level 1. Elder at 3 m and bonemass at 5.5 m are
            // both within 6 m, which gives level 3. Moving bonemass to 10 m drops it to 2, and the
            // test expects this from the moved transform alone.
            CraftingStation table = Place("piece_enchanting_table", Vector3.zero).GetComponent<CraftingStation>();
            Assert.Equal(1, table.GetLevel(true));
            Place("piece_enchant_ext_elder", new Vector3(3f, 0f, 0f));
            GameObject bonemass = Place("piece_enchant_ext_bonemass", new Vector3(0f, 0f, 5.5f));
            Assert.Equal(3, table.GetLevel(true));
            bonemass.transform.position = new Vector3(0f, 0f, 10f);
            Assert.Equal(2, table.GetLevel(true));
        }

        [Fact]
        public void J4_PlacedExtensionsAnimateTheirParts()
        {
            // The pieces sit 10 m apart along x, far from the origin.
            GameObject elder = Place("piece_enchant_ext_elder", new Vector3(100f, 0f, 0f));
            GameObject bonemass = Place("piece_enchant_ext_bonemass", new Vector3(110f, 0f, 0f));
            GameObject moder = Place("piece_enchant_ext_moder", new Vector3(120f, 0f, 0f));
            GameObject yagluth = Place("piece_enchant_ext_yagluth", new Vector3(130f, 0f, 0f));
            // Looks only at active transforms, and Single throws if a part is missing or
            // duplicated.
            Transform Part(GameObject root, string name) => root.GetComponentsInChildren<Transform>().Single(t => t.name == "Part_" + name);
            // BroadcastMessage calls Start on every component of each hierarchy so the animators
            // set themselves up before any frame is driven.
            foreach (GameObject root in new[] { elder, bonemass, moder, yagluth }) root.BroadcastMessage("Start");

            Transform orb = Part(elder, "ElderOrbVortexGreen"), acid = Part(bonemass, "BonemassAcidSurface"), bubbles = Part(bonemass, "BonemassBubblesA");
            Transform droplets = Part(bonemass, "BonemassRisingDroplets"), crystal = Part(moder, "ModerCrystalCyan");
            Transform flame = Part(yagluth, "YagluthFlameCore"), sparks = Part(yagluth, "YagluthFireSparks");
            Light light = yagluth.GetComponentInChildren<YagluthFireLightFlicker>().m_light;
            Assert.Same(yagluth.GetComponentInChildren<Light>(), light);
            Material crystalMaterial = crystal.GetComponent<MeshRenderer>().material;
            Mesh flameMesh = flame.GetComponent<MeshFilter>().mesh;
            // Vertices captured before any frame, as the undeformed reference.
            Vector3[] baseVertices = flameMesh.vertices;

            // Drives all four hierarchies to the same absolute time through HostTest's Frame.
            Action<float> frame = time => { foreach (GameObject root in new[] { elder, bonemass, moder, yagluth }) Frame(root, time); };
            frame(0.3f);
            Quaternion orbRotation = orb.localRotation;
            Vector3 orbScale = orb.localScale, acidPos = acid.localPosition, bubbleScale = bubbles.localScale, dropletPos = droplets.localPosition;
            Vector3 crystalPos = crystal.localPosition, sparkPos = sparks.localPosition;
            Color glow = crystalMaterial.GetColor("_EmissionColor");
            Vector3[] flameAt03 = flameMesh.vertices;
            float intensity = light.intensity;

            // Between 0.3 s and 0.5 s every animated value must change, and droplets and sparks
            // must rise.
            frame(0.5f);
            Assert.NotEqual(orbRotation, orb.localRotation);
            Assert.NotEqual(orbScale, orb.localScale);
            Assert.NotEqual(acidPos.y, acid.localPosition.y);
            Assert.NotEqual(bubbleScale.y, bubbles.localScale.y);
            Assert.True(droplets.localPosition.y > dropletPos.y);
            Assert.NotEqual(crystalPos.y, crystal.localPosition.y);
            Assert.NotEqual(glow, crystalMaterial.GetColor("_EmissionColor"));
            // Vertex 2 of the flame must differ from both the undeformed mesh and the 0.3 s state.
            Assert.NotEqual(baseVertices[2], flameMesh.vertices[2]);
            Assert.NotEqual(flameAt03[2], flameMesh.vertices[2]);
            Assert.True(sparks.localPosition.y > sparkPos.y);
            Assert.NotEqual(intensity, light.intensity);

            // Returning to 0.3 s must reproduce the 0.3 s vertices exactly, so the deformation
            // depends only on time and the base vertices and does not build up across frames.
            frame(0.3f);
            Assert.Equal(flameAt03, flameMesh.vertices);
            // Sixty frames from 0 to 2.95 s in 0.05 s steps must keep the flicker intensity within
            // 1.35 to 2.35.
            for (float t = 0f; t < 3f; t += 0.05f)
            {
                frame(t);
                Assert.InRange(light.intensity, 1.35f, 2.35f);
            }
        }

        [Fact]
        public void MissingMeshResourceIsOnlyLogged()
        {
            // Fetches the private static loader by reflection and calls it with a resource name
            // that is not embedded.
            MethodInfo load = typeof(CustomEnchantingTable).GetMethod("LoadEmbeddedMeshIntoRoot", BindingFlags.Static | BindingFlags.NonPublic);
            GameObject root = new GameObject("root");
            StringWriter log = new StringWriter();
            // Console output is captured to read the log message and is restored in finally even
            // if Invoke throws.
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                load.Invoke(null, new object[] { root, "Missing.bin.gz", Shader.Find("Standard"), 0 });
            }
            finally
            {
                Console.SetOut(console);
            }
            // No child was added, and Invoke returned normally with the message written, so the
            // missing resource is only logged.
            Assert.Equal(0, root.transform.childCount);
            Assert.Contains("Resource Missing.bin.gz not found", log.ToString());
        }
    }
}
