/*
 * Builds and registers, through the Jotunn library, a buildable Valheim "Enchanting Table" piece
 * and four station extension pieces linked to it, each with a custom model and icon.
 * RegisterCustomTable clones a vanilla crafting station and disables its own solid colliders and
 * child renderers. It then sets the station fields, builds the model with BuildCustomBlenderModel
 * and registers the piece, and only then passes the clone's CraftingStation to
 * RegisterStationExtensions. That method calls RegisterSingleExtension once per boss extension.
 * Both model paths go through LoadEmbeddedMeshIntoRoot, which unpacks a gzip resource of named
 * mesh parts and gives each part a material from CreatePBRMaterial, chosen by the part's name.
 * Failures are caught and logged rather than thrown, so a missing resource costs only the visuals
 * or icon.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Reflection;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;

namespace WeaponAttributesMod
{
    /// <summary>
    /// Static holder for the table registration; the only state it keeps between calls is the
    /// prefab field below, and every helper takes what it needs through parameters.
    /// </summary>
    public static class CustomEnchantingTable
    {
        /// <summary>
        /// Holds the cloned table prefab once it has been handed to PieceManager, and doubles as
        /// the run-once guard. It is assigned only after AddPiece returns. An exception before that
        /// point leaves it null, so a later call starts over from a fresh clone.
        /// </summary>
        public static GameObject m_enchantingTablePrefab = null;

        /// <summary>
        /// Entry point that clones, restyles and registers the table, then registers its
        /// extensions. A second call after a successful one does nothing. Any exception is caught
        /// and logged at the end, so callers never see it.
        /// </summary>
        public static void RegisterCustomTable()
        {
            try
            {
                // Returns at once after a successful registration, so the prefabs are not cloned
                // and added twice.
                if (m_enchantingTablePrefab != null) return;

                // Clone the base piece to preserve all standard crafting station properties
                GameObject tablePrefab = PrefabManager.Instance.CreateClonedPrefab("piece_enchanting_table", "piece_artisanstation");
                // A null clone from the artisan station falls back to the workbench as the source
                // prefab. The new prefab name stays the same either way.
                if (tablePrefab == null)
                {
                    tablePrefab = PrefabManager.Instance.CreateClonedPrefab("piece_enchanting_table", "piece_workbench");
                }

                // Neither source could be cloned, so only a warning is logged and nothing,
                // including the extensions, is registered.
                if (tablePrefab == null)
                {
                    UnityEngine.Debug.LogWarning("[WeaponAttributes] Could not clone base table for piece_enchanting_table");
                    return;
                }

                // Find a valid shader, fallback to material from old vanilla renderers
                Shader fallbackShader = Shader.Find("Standard");
                // Shader.Find returns null when the named shader is not loaded. In that case the
                // shader is taken from the first renderer under the clone, searched with inactive
                // objects included. It can still end up null when no such renderer or material
                // exists.
                if (fallbackShader == null)
                {
                    Renderer oldR = tablePrefab.GetComponentInChildren<Renderer>(true);
                    fallbackShader = oldR != null && oldR.sharedMaterial != null ? oldR.sharedMaterial.shader : null;
                }

                // NameToLayer returns -1 for an undefined layer name, so the clone's own layer is
                // the fallback. The collider loop below may then overwrite this value.
                int pieceLayer = LayerMask.NameToLayer("piece");
                if (pieceLayer < 0) pieceLayer = tablePrefab.layer;

                // Disable all vanilla visuals and colliders on our cloned root piece
                Collider[] allCols = tablePrefab.GetComponentsInChildren<Collider>(true);
                // Turns off each solid collider inherited from the vanilla station. Trigger
                // colliders and any collider sharing its object with an EffectArea are skipped, so
                // they stay enabled as they were.
                for (int i = 0; i < allCols.Length; i++)
                {
                    Collider c = allCols[i];
                    if (c == null) continue;
                    if (c.isTrigger || c.GetComponent<EffectArea>() != null) continue;

                    // Each disabled collider overwrites pieceLayer, so the value passed on is the
                    // layer of the last solid collider in GetComponentsInChildren order. The new
                    // model and the extension models then sit on the same layer the vanilla solid
                    // geometry used. When no solid collider exists, the value from above is kept.
                    pieceLayer = c.gameObject.layer;
                    c.enabled = false;
                }

                Renderer[] allVisRenders = tablePrefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < allVisRenders.Length; i++)
                {
                    Renderer r = allVisRenders[i];
                    // Renderers on child objects are hidden. A renderer on the root object itself
                    // is left as it is.
                    if (r != null && r.gameObject != tablePrefab)
                    {
                        r.enabled = false;
                    }
                }

                // Setup Crafting Station settings
                CraftingStation cs = tablePrefab.GetComponent<CraftingStation>();
                // With no CraftingStation component, the name and ranges stay at the cloned
                // values, and the extension step further down is skipped.
                if (cs != null)
                {
                    cs.m_name = "Enchanting Table";
                    // Extend range so players can build within 10m of existing tables
                    cs.m_rangeBuild = 10f;
                    // Distance from which the player can use the station; the build range above is
                    // a separate value.
                    cs.m_useDistance = 2.8f;
                }

                // Build realistic custom geometric model blending our 2 pieces
                BuildCustomBlenderModel(tablePrefab, fallbackShader, pieceLayer);

                // Load icon from embedded asset 'BossSoulTableIcon.png'
                Sprite customIcon = LoadEmbeddedSprite("BossSoulTableIcon.png");

                // Register via Jotunn Piece Config
                PieceConfig cfg = new PieceConfig();
                cfg.PieceTable = "Hammer";
                cfg.Category = "Crafting";
                cfg.Name = "Enchanting Table";
                cfg.Description = "An ancient boss soul forge with a runic anvil and crystal brazier for enchanting weapons.";
                if (customIcon != null)
                {
                    cfg.Icon = customIcon;
                }
                // Jotunn's RequirementConfig arguments are item prefab name, amount, amount per
                // upgrade level and whether the material is recovered when the piece is
                // deconstructed. Each of the four therefore costs a fixed count with no per-level
                // extra and is refunded.
                cfg.AddRequirement(new RequirementConfig("RoundLog", 8, 0, true));
                cfg.AddRequirement(new RequirementConfig("Tin", 10, 0, true));
                cfg.AddRequirement(new RequirementConfig("SurtlingCore", 4, 0, true));
                cfg.AddRequirement(new RequirementConfig("Stone", 4, 0, true));

                // The PieceConfig carries the hammer table, category, name, text, icon and costs.
                // PieceManager must receive this piece before the prefab field below is set.
                CustomPiece customPiece = new CustomPiece(tablePrefab, fixReference: false, piececonfig: cfg);
                PieceManager.Instance.AddPiece(customPiece);

                // Set only after AddPiece has returned, so the guard above trips only when the
                // table has really been handed over.
                m_enchantingTablePrefab = tablePrefab;
                UnityEngine.Debug.Log("[WeaponAttributes] Successfully registered piece_enchanting_table with custom 3D model via Jotunn!");

                // Register all 4 boss extension pieces
                if (cs != null)
                {
                    // The extensions are bound to the CraftingStation component on this same
                    // cloned table prefab. Their build station name also points at
                    // "piece_enchanting_table".
                    RegisterStationExtensions(cs, fallbackShader, pieceLayer);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from cloning, model building or registration. Once the prefab
                // field has been set, later calls still return early.
                UnityEngine.Debug.LogError("[WeaponAttributes] Exception in RegisterCustomTable: " + ex.ToString());
            }
        }

        /// <summary>
        /// Registers the four boss extensions in a fixed order. Each call differs only in names,
        /// resource files, light colour and position, collider size and costs.
        /// RegisterSingleExtension catches its own exceptions, so a failure in one does not stop
        /// the rest.
        /// </summary>
        private static void RegisterStationExtensions(CraftingStation targetStation, Shader baseShader, int pieceLayer)
        {
            // 1. Elder extension
            string prefabName1 = "piece_enchant_ext_elder";
            string displayName1 = "Elder's Root Totem";
            string description1 = "An ancient magical root bound in bronze runic rings, infused with the energy of the Black Forest. Increases Enchanting Table level (+1).";
            string meshRes1 = "Ext1_ElderMesh.bin.gz";
            string iconRes1 = "Ext1_ElderIcon.png";
            // Point light colour for this extension; the emissive materials for its mesh come
            // separately from CreatePBRMaterial by part name.
            Color lightCol1 = new Color(0.18f, 0.95f, 0.52f, 1f);
            // Light position relative to the extension's model child, which sits at the prefab
            // origin. Here the light is 1.05 units above the base.
            Vector3 localPos1 = new Vector3(0f, 1.05f, 0f);
            // Width, height and depth of the box collider. RegisterSingleExtension centres it at
            // half the height, so it rests on the ground: 1.35 high spans 0 to 1.35.
            Vector3 colliderSize1 = new Vector3(0.95f, 1.35f, 0.95f);
            RequirementConfig[] reqs1 = 
            {
                new RequirementConfig("Bronze", 6, 0, true),
                new RequirementConfig("AncientSeed", 3, 0, true),
                new RequirementConfig("GreydwarfEye", 10, 0, true),
                new RequirementConfig("Wood", 10, 0, true)
            };
            // The mesh and icon names must match the assembly's manifest resource names exactly. A
            // missing mesh still registers the piece, just with no visible model parts.
            RegisterSingleExtension(prefabName1, displayName1, description1, meshRes1, iconRes1, targetStation, baseShader, pieceLayer, lightCol1, localPos1, colliderSize1, reqs1);

            // 2. Bonemass extension
            string prefabName2 = "piece_enchant_ext_bonemass";
            string displayName2 = "Bonemass Poison Urn";
            string description2 = "A dark forged iron cauldron adorned with skulls and boiling toxic swamp ooze. Increases Enchanting Table level (+1).";
            string meshRes2 = "Ext2_BonemassMesh.bin.gz";
            string iconRes2 = "Ext2_BonemassIcon.png";
            Color lightCol2 = new Color(0.42f, 1f, 0.12f, 1f);
            Vector3 localPos2 = new Vector3(0f, 0.95f, 0f);
            Vector3 colliderSize2 = new Vector3(1.05f, 1.15f, 1.05f);
            RequirementConfig[] reqs2 = 
            {
                new RequirementConfig("Iron", 10, 0, true),
                new RequirementConfig("ElderBark", 10, 0, true),
                new RequirementConfig("Ooze", 10, 0, true),
                new RequirementConfig("BoneFragments", 10, 0, true)
            };
            // Same pattern as above with the Bonemass resources and costs.
            RegisterSingleExtension(prefabName2, displayName2, description2, meshRes2, iconRes2, targetStation, baseShader, pieceLayer, lightCol2, localPos2, colliderSize2, reqs2);

            // 3. Moder extension
            string prefabName3 = "piece_enchant_ext_moder";
            string displayName3 = "Moder's Crystal Altar";
            string description3 = "A silver pedestal with dragon wings and a cluster of glowing frost crystals. Increases Enchanting Table level (+1).";
            string meshRes3 = "Ext3_ModerMesh.bin.gz";
            string iconRes3 = "Ext3_ModerIcon.png";
            Color lightCol3 = new Color(0.22f, 0.85f, 1f, 1f);
            Vector3 localPos3 = new Vector3(0f, 0.95f, 0f);
            Vector3 colliderSize3 = new Vector3(1.05f, 1.25f, 1.05f);
            RequirementConfig[] reqs3 = 
            {
                new RequirementConfig("Silver", 10, 0, true),
                new RequirementConfig("Crystal", 8, 0, true),
                new RequirementConfig("FreezeGland", 4, 0, true),
                new RequirementConfig("Obsidian", 10, 0, true)
            };
            // Same pattern as above with the Moder resources and costs.
            RegisterSingleExtension(prefabName3, displayName3, description3, meshRes3, iconRes3, targetStation, baseShader, pieceLayer, lightCol3, localPos3, colliderSize3, reqs3);

            // 4. Yagluth extension
            string prefabName4 = "piece_enchant_ext_yagluth";
            string displayName4 = "Yagluth's Eternal Flame";
            string description4 = "A ritual platform of black metal and gold burning with the undying arcane flame of the Goblin King. Increases Enchanting Table level (+1).";
            string meshRes4 = "Ext4_YagluthMesh.bin.gz";
            string iconRes4 = "Ext4_YagluthIcon.png";
            Color lightCol4 = new Color(0.95f, 0.18f, 0.62f, 1f);
            Vector3 localPos4 = new Vector3(0f, 0.95f, 0f);
            Vector3 colliderSize4 = new Vector3(1.15f, 1.15f, 1.15f);
            RequirementConfig[] reqs4 = 
            {
                new RequirementConfig("BlackMetal", 10, 0, true),
                new RequirementConfig("GoblinTotem", 2, 0, true),
                new RequirementConfig("Tar", 10, 0, true),
                new RequirementConfig("SurtlingCore", 5, 0, true)
            };
            // The Yagluth prefab name here must match the string RegisterSingleExtension compares
            // against to add the extra fire effects.
            RegisterSingleExtension(prefabName4, displayName4, description4, meshRes4, iconRes4, targetStation, baseShader, pieceLayer, lightCol4, localPos4, colliderSize4, reqs4);
        }

        /// <summary>
        /// Clones a vanilla station extension and strips its solid colliders and child renderers.
        /// It links the clone to the table's station and adds a model child with collider, light
        /// and embedded mesh. Then it registers the clone as a hammer piece that needs the
        /// enchanting table nearby. Exceptions are caught and logged with the prefab name, so the
        /// caller moves on to the next extension.
        /// </summary>
        private static void RegisterSingleExtension(
            string prefabName, 
            string displayName, 
            string description, 
            string meshResName, 
            string iconResName, 
            CraftingStation targetStation, 
            Shader baseShader, 
            int pieceLayer, 
            Color lightColor, 
            Vector3 lightLocalPos, 
            Vector3 colliderSize, 
            RequirementConfig[] reqs)
        {
            try
            {
                // The workbench extension is the first source, and a forge extension the fallback.
                // If both give null, this extension is skipped with a warning.
                GameObject extPrefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, "piece_workbench_ext1");
                if (extPrefab == null)
                {
                    extPrefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, "forge_ext1");
                }

                if (extPrefab == null)
                {
                    UnityEngine.Debug.LogWarning("[WeaponAttributes] Could not clone base extension prefab for " + prefabName);
                    return;
                }

                // Disable all vanilla children components
                Collider[] allCols = extPrefab.GetComponentsInChildren<Collider>(true);
                // Same stripping as on the table: non-trigger colliders without an EffectArea are
                // disabled. pieceLayer is not changed here; the layer comes from the table.
                for (int i = 0; i < allCols.Length; i++)
                {
                    Collider c = allCols[i];
                    if (c == null) continue;
                    if (c.isTrigger || c.GetComponent<EffectArea>() != null) continue;
                    c.enabled = false;
                }

                Renderer[] allVisRenders = extPrefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < allVisRenders.Length; i++)
                {
                    Renderer r = allVisRenders[i];
                    if (r != null && r.gameObject != extPrefab)
                    {
                        r.enabled = false;
                    }
                }

                // Setup Station Extension mapping
                StationExtension se = extPrefab.GetComponent<StationExtension>();
                // The cloned source should already carry a StationExtension, but one is added when
                // it is absent, so the fields below can always be set.
                if (se == null)
                {
                    se = extPrefab.AddComponent<StationExtension>();
                }
                // Points the extension at the CraftingStation on the table prefab. The 6 on the
                // next line is the maximum distance set for that link.
                se.m_craftingStation = targetStation;
                se.m_maxStationDistance = 6f;

                // Build elegant custom model as child of Root for SE extension
                GameObject extModelObj = new GameObject(prefabName + "_Model");
                extModelObj.layer = pieceLayer;
                extModelObj.transform.SetParent(extPrefab.transform, false);
                extModelObj.transform.localPosition = Vector3.zero;
                extModelObj.transform.localRotation = Quaternion.identity;
                extModelObj.transform.localScale = Vector3.one;

                // Add WearNTear collider
                BoxCollider bc = extModelObj.AddComponent<BoxCollider>();
                // Centring at half the height puts the box's bottom face at the model's base. For
                // the Bonemass size, 1.15 high gives centre 0.575 and a span of 0 to 1.15.
                bc.center = new Vector3(0f, colliderSize.y * 0.5f, 0f);
                bc.size = colliderSize;

                // Root Collider setup
                BoxCollider rootBc = extPrefab.GetComponent<BoxCollider>();
                if (rootBc == null)
                {
                    rootBc = extPrefab.AddComponent<BoxCollider>();
                }
                rootBc.center = new Vector3(0f, colliderSize.y * 0.5f, 0f);
                rootBc.size = colliderSize;
                rootBc.enabled = true;

                // Setup WearNTear
                WearNTear wnt = extPrefab.GetComponent<WearNTear>();
                // All three WearNTear state fields are pointed at the one model child, so each
                // state refers to the same custom geometry and not to the hidden vanilla objects.
                if (wnt != null)
                {
                    wnt.m_new = extModelObj;
                    wnt.m_worn = extModelObj;
                    wnt.m_broken = extModelObj;
                }

                // Setup Light
                GameObject lightObj = new GameObject("ExtMagicLight");
                // Parented with worldPositionStays false, so lightLocalPos is taken in the model
                // child's space.
                lightObj.transform.SetParent(extModelObj.transform, false);
                lightObj.transform.localPosition = lightLocalPos;
                Light light = lightObj.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = lightColor;
                light.range = 4.2f;
                light.intensity = 1.45f;

                // Embedded mesh loader
                LoadEmbeddedMeshIntoRoot(extModelObj, meshResName, baseShader, pieceLayer);

                // If Yagluth extension, attach native Valheim animated fire light-source rig!
                if (prefabName == "piece_enchant_ext_yagluth")
                {
                    AttachAnimatedValheimFireToYagluth(extModelObj, light);
                }

                // Load icon
                Sprite extIcon = LoadEmbeddedSprite(iconResName);

                // Configure Jotunn PieceConfig
                PieceConfig cfg = new PieceConfig();
                cfg.PieceTable = "Hammer";
                cfg.Category = "Crafting";
                // Building this piece needs the station registered under this prefab name, which
                // is the name RegisterCustomTable clones the table as.
                cfg.CraftingStation = "piece_enchanting_table";
                cfg.Name = displayName;
                cfg.Description = description;
                if (extIcon != null)
                {
                    cfg.Icon = extIcon;
                }
                // A null array registers the piece with no build costs. Otherwise every entry is
                // added in array order.
                if (reqs != null)
                {
                    for (int j = 0; j < reqs.Length; j++)
                    {
                        cfg.AddRequirement(reqs[j]);
                    }
                }

                CustomPiece customExt = new CustomPiece(extPrefab, fixReference: false, piececonfig: cfg);
                PieceManager.Instance.AddPiece(customExt);

                UnityEngine.Debug.Log("[WeaponAttributes] Registered station extension: " + prefabName);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[WeaponAttributes] Failed to register extension " + prefabName + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds a YagluthFireLightFlicker to the given light and clones a flame object from the
        /// first vanilla fire prefab found. It places the clone in the model's bowl and recolours
        /// every flame, fire and glow renderer in magenta tones. Exceptions are logged as warnings
        /// with the message only, so whatever was attached before the failure stays.
        /// </summary>
        private static void AttachAnimatedValheimFireToYagluth(GameObject modelRoot, Light magicLight)
        {
            try
            {
                // Make the existing magic light flicker nicely!
                if (magicLight != null)
                {
                    // The flicker component sits on the light's own object and is handed the Light
                    // through its field.
                    YagluthFireLightFlicker flicker = magicLight.gameObject.AddComponent<YagluthFireLightFlicker>();
                    flicker.m_light = magicLight;
                }

                // Probe existing torch/fire prefabs to clone native animated flickering flame meshes!
                string[] sourcePrefabs = { "piece_groundtorch_wood", "piece_groundtorch", "fire_pit", "hearth", "bonfire" };
                GameObject basePrefab = null;
                for (int i = 0; i < sourcePrefabs.Length; i++)
                {
                    basePrefab = PrefabManager.Instance.GetPrefab(sourcePrefabs[i]);
                    if (basePrefab != null) break;
                }

                if (basePrefab != null)
                {
                    Transform fireTree = null;
                    Transform[] allTrans = basePrefab.GetComponentsInChildren<Transform>(true);
                    // Searches the whole source hierarchy, inactive objects included, for the
                    // first transform whose lower-cased name is one of the four flame container
                    // names. Nothing is modified on the source prefab.
                    for (int i = 0; i < allTrans.Length; i++)
                    {
                        Transform child = allTrans[i];
                        if (child == null) continue;
                        string childName = child.name.ToLowerInvariant();
                        if (childName == "_enabled" || childName == "_enabled_high" || childName == "fire" || childName == "flames")
                        {
                            fireTree = child;
                            break;
                        }
                    }
                    // No matching child means the entire source prefab is cloned, and the renderer
                    // filter below then hides its solid meshes.
                    if (fireTree == null) fireTree = basePrefab.transform;

                    // Clone the flame mesh object
                    GameObject cloneFire = UnityEngine.Object.Instantiate(fireTree.gameObject);
                    cloneFire.name = "YagluthRealAnimatedFireFX";
                    cloneFire.transform.SetParent(modelRoot.transform, false);
                    // 0.5 above the model root, close to the 0.46 centre used for the Yagluth
                    // flame mesh parts in LoadEmbeddedMeshIntoRoot.
                    cloneFire.transform.localPosition = new Vector3(0f, 0.5f, 0f); // bowl-only height on ritual block!
                    cloneFire.transform.localRotation = Quaternion.identity;
                    cloneFire.transform.localScale = new Vector3(0.75f, 0.78f, 0.75f); // Tightly contained magical pink flame
                    cloneFire.SetActive(true);

                    // Ensure all active
                    allTrans = cloneFire.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < allTrans.Length; i++)
                    {
                        Transform t = allTrans[i];
                        if (t != null)
                        {
                            t.gameObject.SetActive(true);
                        }
                    }

                    // Rainbow pink magenta and purple colors for Yagluth flame
                    Color matColor = new Color(0.72f, 0.14f, 0.88f, 1f);
                    Color matTint = new Color(0.88f, 0.12f, 0.48f, 1f);

                    Renderer[] renderers = cloneFire.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer r = renderers[i];
                        if (r == null) continue;

                        // Disable block mesh renderers (we only keep actual flame meshes/animated particle systems)
                        if (r is MeshRenderer && !r.name.ToLowerInvariant().Contains("flame") && !r.name.ToLowerInvariant().Contains("fire") && !r.name.ToLowerInvariant().Contains("glow"))
                        {
                            r.enabled = false;
                        }
                        else
                        {
                            // Renderer.materials hands back instance copies of the shared
                            // materials for this renderer. The recolour therefore stays on the
                            // clone, and the array is assigned back at the end.
                            Material[] mats = r.materials;
                            if (mats != null)
                            {
                                for (int j = 0; j < mats.Length; j++)
                                {
                                    Material m = mats[j];
                                    if (m == null) continue;

                                    if (m.HasProperty("_Color")) m.SetColor("_Color", matColor);
                                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", matTint);
                                    // Unity's Color times float scales all four channels. Emission
                                    // becomes (1.584, 0.308, 1.936, 2.2), brighter than the albedo
                                    // tint.
                                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", matColor * 2.2f);
                                }
                                r.materials = mats;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[WeaponAttributes] AttachAnimatedValheimFireToYagluth warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a manifest resource by exact name into a byte array and decodes it as a PNG or JPG
        /// into a sprite with a centred pivot. Returns null when the resource is absent, when
        /// LoadImage rejects the bytes, or when an exception is thrown (that case is also logged).
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string resName)
        {
            try
            {
                Assembly execAssembly = Assembly.GetExecutingAssembly();
                using (Stream s = execAssembly.GetManifestResourceStream(resName))
                {
                    if (s == null) return null;
                    byte[] buf = new byte[s.Length];
                    s.Read(buf, 0, buf.Length);
                    // The 128 by 128 size is only the starting size. LoadImage resizes the texture
                    // to the decoded image, and the sprite rect then uses those dimensions.
                    Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, buf))
                    {
                        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[WeaponAttributes] Failed to load icon " + resName + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds a new material from the given shader, with surface values looked up by the part
        /// name. A 64 by 64 procedural texture is generated for every call, so parts with the same
        /// name still get separate materials and textures. Names not in the switch keep the brown
        /// defaults, metallic 0, gloss 0.25 and no emission.
        /// </summary>
        private static Material CreatePBRMaterial(Shader shader, string matName)
        {
            Material mat = new Material(shader);
            mat.name = matName;

            Color baseColor = new Color(0.25f, 0.2f, 0.16f, 1f);
            float metallic = 0f;
            float glossiness = 0.25f;
            Color emission = Color.black;
            bool hasEmission = false;

            // Cases only set the four values. Each one that sets an emission also sets
            // hasEmission, which is what later enables the keyword.
            switch (matName)
            {
                case "DarkYggdrasilWood":
                    baseColor = new Color(0.22f, 0.15f, 0.11f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.22f;
                    break;
                case "CarvedDarkStone":
                    baseColor = new Color(0.28f, 0.29f, 0.34f, 1f);
                    metallic = 0.1f;
                    glossiness = 0.3f;
                    break;
                case "ForgedBlackIron":
                    baseColor = new Color(0.24f, 0.25f, 0.29f, 1f);
                    metallic = 0.85f;
                    glossiness = 0.62f;
                    break;
                case "PolishedSteelEdge":
                    baseColor = new Color(0.68f, 0.72f, 0.78f, 1f);
                    metallic = 0.92f;
                    glossiness = 0.8f;
                    break;
                case "AgedBoneSkull":
                    baseColor = new Color(0.76f, 0.68f, 0.54f, 1f);
                    metallic = 0.02f;
                    glossiness = 0.35f;
                    break;
                case "DarkHorn":
                    baseColor = new Color(0.18f, 0.14f, 0.11f, 1f);
                    metallic = 0.08f;
                    glossiness = 0.45f;
                    break;
                case "GlowingSoulCrystal":
                    baseColor = new Color(0.72f, 0.22f, 0.98f, 1f);
                    metallic = 0.2f;
                    glossiness = 0.88f;
                    // Emission is the glow colour scaled above 1. For this case, red is 0.75 times
                    // 2.2, which gives 1.65.
                    emission = new Color(0.75f, 0.18f, 1f, 1f) * 2.2f;
                    hasEmission = true;
                    break;
                case "GlowingArcaneRune":
                    baseColor = new Color(0.9f, 0.35f, 1f, 1f);
                    metallic = 0.1f;
                    glossiness = 0.8f;
                    emission = new Color(0.88f, 0.25f, 1f, 1f) * 3.8f;
                    hasEmission = true;
                    break;
                case "ArcaneEmberCoal":
                    baseColor = new Color(0.35f, 0.1f, 0.48f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.2f;
                    emission = new Color(0.62f, 0.12f, 0.92f, 1f) * 1.6f;
                    hasEmission = true;
                    break;
                case "PurpleLeatherWrap":
                    baseColor = new Color(0.32f, 0.14f, 0.38f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.3f;
                    break;
                case "AncientBronze":
                    baseColor = new Color(0.55f, 0.36f, 0.16f, 1f);
                    metallic = 0.88f;
                    glossiness = 0.68f;
                    break;
                case "GlowingEmeraldLeaf":
                    baseColor = new Color(0.15f, 0.88f, 0.48f, 1f);
                    metallic = 0.1f;
                    glossiness = 0.75f;
                    emission = new Color(0.12f, 0.92f, 0.5f, 1f) * 2.2f;
                    hasEmission = true;
                    break;
                case "GlowingToxicAcid":
                    baseColor = new Color(0.38f, 0.95f, 0.08f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.85f;
                    emission = new Color(0.4f, 1f, 0.08f, 1f) * 2.6f;
                    hasEmission = true;
                    break;
                case "ShiningSilver":
                    baseColor = new Color(0.76f, 0.82f, 0.9f, 1f);
                    metallic = 0.92f;
                    glossiness = 0.8f;
                    break;
                case "GlowingFrostCrystal":
                    baseColor = new Color(0.18f, 0.82f, 1f, 1f);
                    metallic = 0.2f;
                    glossiness = 0.88f;
                    emission = new Color(0.18f, 0.85f, 1f, 1f) * 2.2f;
                    hasEmission = true;
                    break;
                case "GreenBlackMetal":
                    baseColor = new Color(0.12f, 0.2f, 0.15f, 1f);
                    metallic = 0.88f;
                    glossiness = 0.72f;
                    break;
                case "YagluthGold":
                    baseColor = new Color(0.82f, 0.62f, 0.2f, 1f);
                    metallic = 0.9f;
                    glossiness = 0.75f;
                    break;
                case "GlowingEternalFlame":
                    baseColor = new Color(0.92f, 0.15f, 0.58f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.8f;
                    emission = new Color(0.95f, 0.18f, 0.62f, 1f) * 2.8f;
                    hasEmission = true;
                    break;
                case "MossyForestPatch":
                    baseColor = new Color(0.2f, 0.34f, 0.14f, 1f);
                    metallic = 0.02f;
                    glossiness = 0.18f;
                    break;
                case "GlowingElderRune":
                    baseColor = new Color(0.15f, 0.96f, 0.58f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.85f;
                    emission = new Color(0.12f, 1f, 0.58f, 1f) * 2.8f;
                    hasEmission = true;
                    break;
                case "DeepIndigoLeaf":
                    baseColor = new Color(0.24f, 0.18f, 0.46f, 1f);
                    metallic = 0.12f;
                    glossiness = 0.62f;
                    emission = new Color(0.28f, 0.18f, 0.56f, 1f) * 0.7f;
                    hasEmission = true;
                    break;
                case "ElderOrbCoreInner":
                    baseColor = new Color(0.22f, 0.96f, 0.64f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.92f;
                    emission = new Color(0.18f, 0.98f, 0.62f, 1f) * 2.1f;
                    hasEmission = true;
                    break;
                case "ElderOrbVortexGreen":
                    baseColor = new Color(0.1f, 0.96f, 0.55f, 1f);
                    metallic = 0.08f;
                    glossiness = 0.9f;
                    emission = new Color(0.08f, 1f, 0.56f, 1f) * 2.8f;
                    hasEmission = true;
                    break;
                case "ElderOrbVortexPurple":
                    baseColor = new Color(0.52f, 0.16f, 0.92f, 1f);
                    metallic = 0.08f;
                    glossiness = 0.88f;
                    emission = new Color(0.56f, 0.18f, 0.95f, 1f) * 2.2f;
                    hasEmission = true;
                    break;
                case "SkullEyeCavity":
                    baseColor = new Color(0.03f, 0.03f, 0.03f, 1f); // Dark dark socket
                    metallic = 0f;
                    glossiness = 0.05f;
                    break;
                case "GlowingAcidRune":
                    baseColor = new Color(0.42f, 0.88f, 0.14f, 1f);
                    metallic = 0.08f;
                    glossiness = 0.8f;
                    emission = new Color(0.38f, 0.92f, 0.12f, 1f) * 2f;
                    hasEmission = true;
                    break;
                case "BonemassAcidSurface":
                    baseColor = new Color(0.28f, 0.88f, 0.04f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.9f;
                    emission = new Color(0.3f, 0.92f, 0.05f, 1f) * 2.1f;
                    hasEmission = true;
                    break;
                case "BonemassBubblesA":
                    baseColor = new Color(0.42f, 0.96f, 0.1f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.92f;
                    emission = new Color(0.4f, 0.98f, 0.12f, 1f) * 2.5f;
                    hasEmission = true;
                    break;
                case "BonemassBubblesB":
                    baseColor = new Color(0.5f, 0.98f, 0.16f, 1f);
                    metallic = 0.05f;
                    glossiness = 0.92f;
                    emission = new Color(0.48f, 1f, 0.18f, 1f) * 2.7f;
                    hasEmission = true;
                    break;
                case "BonemassRisingDroplets":
                    baseColor = new Color(0.62f, 1f, 0.25f, 1f);
                    metallic = 0f;
                    glossiness = 0.95f;
                    emission = new Color(0.58f, 1f, 0.24f, 1f) * 3.4f;
                    hasEmission = true;
                    break;
                case "GlowingIceRune":
                    baseColor = new Color(0.18f, 0.88f, 1f, 1f);
                    metallic = 0.08f;
                    glossiness = 0.85f;
                    emission = new Color(0.15f, 0.9f, 1f, 1f) * 2.5f;
                    hasEmission = true;
                    break;
                case "ModerCrystalCyan":
                    baseColor = new Color(0.12f, 0.82f, 1f, 1f);
                    metallic = 0.22f;
                    glossiness = 0.94f;
                    emission = new Color(0.10f, 0.85f, 1f, 1f) * 2.1f;
                    hasEmission = true;
                    break;
                case "ModerCrystalAzure":
                    baseColor = new Color(0.12f, 0.45f, 0.96f, 1f);
                    metallic = 0.22f;
                    glossiness = 0.94f;
                    emission = new Color(0.12f, 0.48f, 1f, 1f) * 1.9f;
                    hasEmission = true;
                    break;
                case "ModerCrystalViolet":
                    baseColor = new Color(0.54f, 0.18f, 0.96f, 1f);
                    metallic = 0.22f;
                    glossiness = 0.94f;
                    emission = new Color(0.56f, 0.20f, 1f, 1f) * 1.9f;
                    hasEmission = true;
                    break;
                case "YagluthPinkStone":
                    baseColor = new Color(0.35f, 0.25f, 0.27f, 1f);
                    metallic = 0.06f;
                    glossiness = 0.22f;
                    break;
                case "DarkCarvedRune":
                    baseColor = new Color(0.04f, 0.04f, 0.05f, 1f);
                    metallic = 0.1f;
                    glossiness = 0.12f;
                    break;
                case "YagluthCharcoal":
                    baseColor = new Color(0.08f, 0.05f, 0.07f, 1f);
                    metallic = 0.04f;
                    glossiness = 0.08f;
                    break;
                case "YagluthLavaBed":
                    baseColor = new Color(1f, 0.42f, 0.08f, 1f);
                    metallic = 0f;
                    glossiness = 0f;
                    emission = new Color(1f, 0.36f, 0.05f, 1f) * 2.2f;
                    hasEmission = true;
                    break;
                case "GlowingFireRune":
                    baseColor = new Color(1f, 0.48f, 0.26f, 1f);
                    metallic = 0f;
                    glossiness = 0f;
                    emission = new Color(1f, 0.4f, 0.22f, 1f) * 2.1f;
                    hasEmission = true;
                    break;
                case "YagluthFlameCore":
                    baseColor = new Color(0.95f, 0.28f, 0.46f, 1f);
                    metallic = 0f;
                    glossiness = 0f;
                    emission = new Color(1f, 0.35f, 0.48f, 1f) * 2.3f;
                    hasEmission = true;
                    break;
                case "YagluthFlameMid":
                    baseColor = new Color(0.58f, 0.12f, 0.72f, 1f);
                    metallic = 0f;
                    glossiness = 0f;
                    emission = new Color(0.62f, 0.14f, 0.76f, 1f) * 1.85f;
                    hasEmission = true;
                    break;
                case "YagluthFlameOuter":
                    baseColor = new Color(0.46f, 0.06f, 0.24f, 1f);
                    metallic = 0f;
                    glossiness = 0f;
                    emission = new Color(0.52f, 0.08f, 0.28f, 1f) * 1.45f;
                    hasEmission = true;
                    break;
                case "YagluthFireSparks":
                    baseColor = new Color(1f, 0.55f, 0.28f, 1f);
                    metallic = 0f;
                    glossiness = 0f;
                    emission = new Color(1f, 0.45f, 0.62f, 1f) * 3.4f;
                    hasEmission = true;
                    break;
            }

            // Dynamic procedural textures to break up flat colors into beautiful wood grains, stone cracks, or metal brushings
            Texture2D patch = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            patch.wrapMode = TextureWrapMode.Repeat;
            // Only low bits of the name's hash are used, as small phase offsets: 0 to 15 for the
            // grain, and masks 7 and 13 for the crystal lines. Different names therefore get
            // shifted patterns.
            int hash = matName.GetHashCode();
            bool isCore = matName == "ElderOrbCoreInner";
            // Only the three named Bonemass parts use the acid pattern; BonemassRisingDroplets
            // falls through to the grain branch. Likewise YagluthFireSparks is not in the flame
            // set below.
            bool isAcid = matName == "BonemassAcidSurface" || matName == "BonemassBubblesA" || matName == "BonemassBubblesB";
            bool isModerCrystal = matName == "ModerCrystalCyan" || matName == "ModerCrystalAzure" || matName == "ModerCrystalViolet";
            bool isFlame = matName == "YagluthFlameCore" || matName == "YagluthFlameMid" || matName == "YagluthFlameOuter";
            for (int py = 0; py < 64; py++)
            {
                for (int px = 0; px < 64; px++)
                {
                    if (isCore)
                    {
                        // Rainbow magical vortex mixing purple and bright jade keys
                        float wave1 = Mathf.Sin(px * 0.18f + Mathf.Cos(py * 0.18f) * 2.5f) * 0.5f + 0.5f;
                        Color purpleKey = new Color(0.28f, 0.08f, 0.58f, 1f);
                        Color greenKey = new Color(0.10f, 0.96f, 0.58f, 1f);
                        patch.SetPixel(px, py, Color.Lerp(purpleKey, greenKey, wave1));
                    }
                    else if (isAcid)
                    {
                        // Beautiful boiling toxic bubbling swamp fluid pattern
                        float wave = Mathf.Sin(px * 0.28f + Mathf.Sin(py * 0.22f) * 2.2f) * 
                                     Mathf.Cos(py * 0.28f - Mathf.Cos(px * 0.22f) * 2.2f);
                        // The product of a sine and a cosine stays within -1..1, so after the
                        // mapping t covers 0..1. The clamp keeps it there against float rounding.
                        float t = Mathf.Clamp01(wave * 0.5f + 0.5f);
                        Color deepWaste = new Color(0.14f, 0.58f, 0.02f, 1f);
                        Color hotToxic = new Color(0.65f, 1f, 0.22f, 1f);
                        patch.SetPixel(px, py, Color.Lerp(deepWaste, hotToxic, t));
                    }
                    else if (isModerCrystal)
                    {
                        // Faceted crystal structural lines and bright highlights
                        float line1 = Mathf.Abs(Mathf.Sin((px + py * 0.7f) * 0.32f + (hash & 7)));
                        float line2 = Mathf.Abs(Mathf.Cos((px * 0.6f - py) * 0.28f + (hash & 13)));
                        // Near either line the colour is brightened by 1.35; elsewhere it scales
                        // between 0.75 and 1.12 by line1 times line2. With line1 0.5 and line2 0.5
                        // the product is 0.25 and the boost about 0.84. Every channel is clamped
                        // to 1 after multiplying.
                        float boost = (line1 < 0.14f || line2 < 0.12f) ? 1.35f : Mathf.Lerp(0.75f, 1.12f, line1 * line2);
                        patch.SetPixel(px, py, new Color(
                            Mathf.Clamp01(baseColor.r * boost),
                            Mathf.Clamp01(baseColor.g * boost),
                            Mathf.Clamp01(baseColor.b * boost),
                            1f
                        ));
                    }
                    else if (isFlame)
                    {
                        // Stunning magical ritual earthy-burn torch gradients from charred edges to glowing rainbow tongues!
                        float x = px / 63f;
                        float y = py / 63f;
                        float flow = Mathf.Clamp01((1f - y) * 0.48f + x * 0.62f);
                        Color burnCharred = new Color(0.24f, 0.015f, 0.06f, 1f);
                        Color outerPinkMagenta = new Color(0.42f, 0.06f, 0.68f, 1f);
                        Color vibrantRoyalRed = new Color(0.86f, 0.14f, 0.48f, 1f);
                        Color glowingOrangeAmber = new Color(1f, 0.44f, 0.10f, 1f);
                        Color blend;
                        // Three bands split at 0.38 and 0.72. The divisors 0.34 and 0.28 are each
                        // band's width, so every lerp weight runs 0 to 1 within its band. At flow
                        // 0.55 the weight is (0.55 minus 0.38) over 0.34, which is 0.5, halfway
                        // from magenta to red.
                        if (flow < 0.38f) blend = Color.Lerp(burnCharred, outerPinkMagenta, flow / 0.38f);
                        else if (flow < 0.72f) blend = Color.Lerp(outerPinkMagenta, vibrantRoyalRed, (flow - 0.38f) / 0.34f);
                        else blend = Color.Lerp(vibrantRoyalRed, glowingOrangeAmber, (flow - 0.72f) / 0.28f);
                        patch.SetPixel(px, py, blend);
                    }
                    else
                    {
                        // Subtle, elegant sine wave grains + random micro-brushing noise
                        float grain = Mathf.Sin(px * 0.35f + Mathf.Sin(py * 0.2f) * 2f + (hash & 15)) * 0.06f;
                        // The noise takes the low 8 bits of a pixel-and-hash mix, which lies in
                        // 0..255 even for a negative hash, and maps them to about plus or minus
                        // 0.04. With the grain, factor stays between 0.9 and 1.1, inside the clamp
                        // bounds.
                        float noise = (((px * 37 + py * 131 + hash) & 255) / 255f - 0.5f) * 0.08f;
                        float factor = Mathf.Clamp(1f + grain + noise, 0.82f, 1.18f);

                        patch.SetPixel(px, py, new Color(
                            Mathf.Clamp01(baseColor.r * factor),
                            Mathf.Clamp01(baseColor.g * factor),
                            Mathf.Clamp01(baseColor.b * factor),
                            1f
                        ));
                    }
                }
            }
            // SetPixel only changes the CPU copy; Apply uploads the pixels, so the texture shows
            // the pattern and not blank data.
            patch.Apply();

            // The texture alone carries the colour. The base colour from the switch reaches the
            // surface only through the pixels written above.
            mat.mainTexture = patch;
            mat.color = Color.white; // Crucial: Keep white so texture colors aren't darkened/tinted black
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", patch);
            // Each property is set only if the shader has it, so a shader without metallic or
            // glossiness inputs just ignores those values.
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", glossiness);

            // The colour goes to whichever of the two emission property names the shader exposes.
            // Enabling the _EMISSION keyword makes the Standard shader use it.
            if (hasEmission)
            {
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", emission);
                }
                if (mat.HasProperty("_EmissiveColor"))
                {
                    mat.SetColor("_EmissiveColor", emission);
                }
                mat.EnableKeyword("_EMISSION");
            }
            return mat;
        }

        /// <summary>
        /// Adds one model child to the table root, with three box colliders, a resized root
        /// collider, the WearNTear state links and a purple point light. Then it fills the child
        /// with the parts from the table mesh resource. The caller must have run its disabling
        /// loops first, or these new components would be switched off too.
        /// </summary>
        private static void BuildCustomBlenderModel(GameObject root, Shader baseShader, int pieceLayer)
        {
            // Create child geometric model root
            GameObject modelRoot = new GameObject("BossSoulForgeModel");
            modelRoot.layer = pieceLayer;
            modelRoot.transform.SetParent(root.transform, false);
            modelRoot.transform.localPosition = Vector3.zero;
            modelRoot.transform.localRotation = Quaternion.identity;
            modelRoot.transform.localScale = Vector3.one;

            // 1. Trapezoidal stone supports
            BoxCollider bc1 = modelRoot.AddComponent<BoxCollider>();
            bc1.center = new Vector3(0f, 0.48f, 0f);
            bc1.size = new Vector3(2.22f, 0.96f, 1.16f);

            // 2. Runic altar headboard
            BoxCollider bc2 = modelRoot.AddComponent<BoxCollider>();
            bc2.center = new Vector3(0f, 1.32f, 0.42f);
            bc2.size = new Vector3(2.35f, 0.72f, 0.28f);

            // 3. Iron anvil saddle
            BoxCollider bc3 = modelRoot.AddComponent<BoxCollider>();
            bc3.center = new Vector3(-0.05f, 1.12f, -0.02f);
            bc3.size = new Vector3(1.65f, 0.34f, 0.68f);

            // Add root collider to make interacting possible
            BoxCollider rootBC = root.GetComponent<BoxCollider>();
            if (rootBC == null)
            {
                rootBC = root.AddComponent<BoxCollider>();
            }
            rootBC.center = new Vector3(0f, 0.55f, 0f);
            rootBC.size = new Vector3(2.22f, 1.1f, 1.16f);
            rootBC.enabled = true;

            // Configure WearNTear automatically
            var wnt = root.GetComponent<WearNTear>();
            // All three WearNTear state fields point at the model child, as in the extensions.
            if (wnt != null)
            {
                wnt.m_new = modelRoot;
                wnt.m_worn = modelRoot;
                wnt.m_broken = modelRoot;
            }

            // Add glowing magical dual-soul brazier lights at center altar crystal, flush and clear of the metal claws!
            GameObject lightObj = new GameObject("SoulBrazierLight");
            lightObj.transform.SetParent(modelRoot.transform, false);
            // Left of centre at 1.32 height, relative to the model child at the piece origin.
            lightObj.transform.localPosition = new Vector3(-0.50f, 1.32f, -0.04f);
            Light pLight = lightObj.AddComponent<Light>();
            pLight.type = LightType.Point;
            pLight.color = new Color(0.78f, 0.22f, 1f, 1f);
            pLight.range = 5.5f;
            pLight.intensity = 1.65f;

            LoadEmbeddedMeshIntoRoot(modelRoot, "BossSoulTableMesh.bin.gz", baseShader, pieceLayer);
        }

        /// <summary>
        /// Unpacks a gzip manifest resource into memory and builds one child object per mesh part
        /// under modelRoot, each with a MeshFilter and a MeshRenderer. A missing resource logs a
        /// warning and adds nothing. An exception partway through is logged, and the parts built
        /// before it stay attached.
        /// </summary>
        private static void LoadEmbeddedMeshIntoRoot(GameObject modelRoot, string resourceName, Shader baseShader, int pieceLayer)
        {
            try
            {
                Assembly execAssembly = Assembly.GetExecutingAssembly();
                using (Stream resStream = execAssembly.GetManifestResourceStream(resourceName))
                {
                    if (resStream != null)
                    {
                        // The whole decompressed payload is copied into a MemoryStream in 16 KB
                        // chunks before parsing, so the BinaryReader works on a buffer held fully
                        // in memory.
                        using (GZipStream decompStream = new GZipStream(resStream, CompressionMode.Decompress))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                byte[] buffer = new byte[16 * 1024];
                                int read;
                                while ((read = decompStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    ms.Write(buffer, 0, read);
                                }
                                ms.Position = 0;
                                using (BinaryReader reader = new BinaryReader(ms))
                                {
                                    // Layout, little-endian as BinaryReader reads it: a uint32
                                    // part count; then per part a one-byte name length (so names
                                    // up to 255 bytes) and UTF-8 name, uint32 vertex count, uint32
                                    // index count, the positions as three floats each, normals as
                                    // three floats, UVs as two floats, then the indices as uint16.
                                    uint partCount = reader.ReadUInt32();

                                    for (int p = 0; p < (int)partCount; p++)
                                    {
                                        byte nameLen = reader.ReadByte();
                                        string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLen));
                                        uint vertCount = reader.ReadUInt32();
                                        // This count is used as the length of the index array, so
                                        // it is three times the number of triangles.
                                        uint triCount = reader.ReadUInt32();

                                        Vector3[] verts = new Vector3[(int)vertCount];
                                        Vector3[] normals = new Vector3[(int)vertCount];
                                        Vector2[] uvs = new Vector2[(int)vertCount];
                                        int[] tris = new int[(int)triCount];

                            // Parts in these four animated groups are re-pivoted: each vertex is
                            // stored minus its group centre, and the child is placed at that
                            // centre. The rendered position is unchanged, but the child's origin
                            // sits at the centre. For example, an Elder vertex at y 1.0 is stored
                            // at 0.12 and drawn at 0.88 plus 0.12.
                            bool isElderGroup = name == "ElderOrbCoreInner" || name == "ElderOrbVortexGreen" || name == "ElderOrbVortexPurple";
                            bool isBonemassGroup = name == "BonemassAcidSurface" || name == "BonemassBubblesA" || name == "BonemassBubblesB" || name == "BonemassRisingDroplets";
                            bool isModerGroup = name == "ModerCrystalCyan" || name == "ModerCrystalAzure" || name == "ModerCrystalViolet";
                            bool isYagluthGroup = name == "YagluthFlameCore" || name == "YagluthFlameMid" || name == "YagluthFlameOuter" || name == "YagluthFireSparks";
                            Vector3 elderCenter = new Vector3(0f, 0.88f, 0f);
                            Vector3 bonemassCenter = new Vector3(0f, 0.885f, 0f);
                            Vector3 moderCenter = new Vector3(0f, 0.50f, 0f);
                            Vector3 yagluthCenter = new Vector3(0f, 0.46f, 0f);
                            // Parts outside every group use a zero centre, so their vertices are
                            // kept as read and the child sits at the model origin.
                            Vector3 sharedCenter = isElderGroup ? elderCenter : (isBonemassGroup ? bonemassCenter : (isModerGroup ? moderCenter : (isYagluthGroup ? yagluthCenter : Vector3.zero)));

                            for (int i = 0; i < (int)vertCount; i++)
                            {
                                Vector3 vRaw = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                verts[i] = (isElderGroup || isBonemassGroup || isModerGroup || isYagluthGroup) ? (vRaw - sharedCenter) : vRaw;
                            }
                                        for (int i = 0; i < (int)vertCount; i++)
                                        {
                                            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                        }
                                        for (int i = 0; i < (int)vertCount; i++)
                                        {
                                            uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                                        }
                                        for (int i = 0; i < (int)triCount; i++)
                                        {
                                            // Indices are read as uint16, so a part can address at
                                            // most 65536 vertices.
                                            tris[i] = reader.ReadUInt16();
                                        }

                                        // Child names are "Part_" plus the part name, and the same
                                        // name selects the animator settings and the material
                                        // below.
                                        GameObject meshChild = new GameObject("Part_" + name);
                                        meshChild.layer = pieceLayer;
                                        meshChild.transform.SetParent(modelRoot.transform, false);
                                        meshChild.transform.localPosition = sharedCenter;
                                        meshChild.transform.localRotation = Quaternion.identity;
                                        meshChild.transform.localScale = Vector3.one;

                                        if (isElderGroup)
                                        {
                                            // Each Elder part gets its own rotation and pulse
                                            // values; only the inner core turns on UV scrolling.
                                            ElderOrbVortexAnimator anim = meshChild.AddComponent<ElderOrbVortexAnimator>();
                                            if (name == "ElderOrbCoreInner") {
                                                anim.m_rotSpeed = new Vector3(18f, 38f, 12f);
                                                anim.m_pulseScale = 0.06f;
                                                anim.m_pulseSpeed = 2.6f;
                                                anim.m_scrollUV = true;
                                                anim.m_uvSpeed = new Vector2(0.18f, 0.12f);
                                            } else if (name == "ElderOrbVortexGreen") {
                                                anim.m_rotSpeed = new Vector3(45f, -85f, 32f);
                                                anim.m_pulseScale = 0.045f;
                                                anim.m_pulseSpeed = 3.4f;
                                            } else if (name == "ElderOrbVortexPurple") {
                                                anim.m_rotSpeed = new Vector3(-55f, 72f, -42f);
                                                anim.m_pulseScale = 0.05f;
                                                anim.m_pulseSpeed = 2.9f;
                                            }
                                        }
                                        else if (isBonemassGroup)
                                        {
                                            // The Bonemass components are handed the group centre
                                            // as their base position, along with a mode per part:
                                            // 0 for the surface, 1 for both bubble layers, 2 for
                                            // the droplets.
                                            BonemassAcidBubbler anim = meshChild.AddComponent<BonemassAcidBubbler>();
                                            anim.m_baseLocalPos = sharedCenter;
                                            if (name == "BonemassAcidSurface") {
                                                anim.m_mode = 0; // Breathing heavy fluid wave
                                            } else if (name == "BonemassBubblesA") {
                                                anim.m_mode = 1; // Bursting bubbles A
                                                anim.m_phaseOffset = 0f;
                                            } else if (name == "BonemassBubblesB") {
                                                anim.m_mode = 1; // Bursting bubbles B
                                                // The B bubbles get an offset of about pi, against 0
                                                // for A, half of a 2 pi cycle.
                                                anim.m_phaseOffset = 3.14159f;
                                            } else if (name == "BonemassRisingDroplets") {
                                                anim.m_mode = 2; // Glowing rising gas emanation
                                            }
                                        }
                                        else if (isModerGroup)
                                        {
                                            // The three crystal offsets 0, 2.09 and 4.18 are
                                            // roughly a third of 2 pi apart, and each emission
                                            // colour matches that part's emission in
                                            // CreatePBRMaterial before scaling.
                                            ModerCrystalPulseAnimator anim = meshChild.AddComponent<ModerCrystalPulseAnimator>();
                                            anim.m_baseLocalPos = sharedCenter;
                                            if (name == "ModerCrystalCyan") {
                                                anim.m_phaseOffset = 0f;
                                                anim.m_baseEmission = new Color(0.1f, 0.85f, 1f, 1f);
                                            } else if (name == "ModerCrystalAzure") {
                                                anim.m_phaseOffset = 2.09f;
                                                anim.m_baseEmission = new Color(0.12f, 0.48f, 1f, 1f);
                                            } else if (name == "ModerCrystalViolet") {
                                                anim.m_phaseOffset = 4.18f;
                                                anim.m_baseEmission = new Color(0.56f, 0.2f, 1f, 1f);
                                            }
                                        }
                                        else if (isYagluthGroup)
                                        {
                                            // Each of the four flame layers gets a distinct mode,
                                            // Y spin speed and sign, phase and emission colour,
                                            // matching CreatePBRMaterial's unscaled emission for
                                            // that name except the sparks colour.
                                            YagluthEternalFlameAnimator anim = meshChild.AddComponent<YagluthEternalFlameAnimator>();
                                            anim.m_baseLocalPos = sharedCenter;
                                            if (name == "YagluthFlameCore") {
                                                anim.m_layerMode = 0;
                                                anim.m_rotSpeedY = 36f;
                                                anim.m_phaseOffset = 0f;
                                                anim.m_baseEmission = new Color(1f, 0.35f, 0.48f, 1f);
                                            } else if (name == "YagluthFlameMid") {
                                                anim.m_layerMode = 1;
                                                anim.m_rotSpeedY = -28f;
                                                anim.m_phaseOffset = 2.1f;
                                                anim.m_baseEmission = new Color(0.62f, 0.14f, 0.76f, 1f);
                                            } else if (name == "YagluthFlameOuter") {
                                                anim.m_layerMode = 2;
                                                anim.m_rotSpeedY = 20f;
                                                anim.m_phaseOffset = 4.2f;
                                                anim.m_baseEmission = new Color(0.52f, 0.08f, 0.28f, 1f);
                                            } else if (name == "YagluthFireSparks") {
                                                anim.m_layerMode = 3;
                                                anim.m_rotSpeedY = 52f;
                                                anim.m_phaseOffset = 1.05f;
                                                anim.m_baseEmission = new Color(1f, 0.48f, 0.62f, 1f);
                                            }
                                        }

                                        Mesh mesh = new Mesh();
                                        mesh.name = "Mesh_" + name;
                                        mesh.vertices = verts;
                                        mesh.normals = normals;
                                        mesh.uv = uvs;
                                        // The second UV set is all zeros, and every vertex colour
                                        // is opaque black.
                                        Vector2[] uv2 = new Vector2[(int)vertCount];
                                        Color32[] cols = new Color32[(int)vertCount];
                                        Color32 cRaw = new Color32(0, 0, 0, 255);
                                        for (int i = 0; i < (int)vertCount; i++) cols[i] = cRaw;
                                        mesh.uv2 = uv2;
                                        mesh.colors32 = cols;
                                        // Indices are assigned after the vertices, because Unity
                                        // checks each index against the current vertex array.
                                        mesh.triangles = tris;
                                        mesh.RecalculateBounds();
                                        // Tangents are computed from the normals and UVs assigned
                                        // above, so both must be set first.
                                        mesh.RecalculateTangents();

                                        var mf = meshChild.AddComponent<MeshFilter>();
                                        mf.sharedMesh = mesh;

                                        var mr = meshChild.AddComponent<MeshRenderer>();
                                        // Every part gets a fresh material from CreatePBRMaterial,
                                        // looked up by its raw name. An unrecognised name gets the
                                        // default brown surface.
                                        mr.sharedMaterial = CreatePBRMaterial(baseShader, name);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The model root keeps whatever colliders and light the caller added, but
                        // it gets no visible parts.
                        UnityEngine.Debug.LogWarning("[WeaponAttributes] Resource " + resourceName + " not found in assembly!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Corrupt or truncated data ends up here, and any parts already added remain.
                UnityEngine.Debug.LogError("[WeaponAttributes] Failed to load mesh " + resourceName + ": " + ex.ToString());
            }
        }
    }
}
