/*
 * Exercises the world modules on a freshly started plug-in: Camera Clip Fix, Item Pickup Fix, Keep
 * Rested, Auto Close Doors and Achievement Keeper. Each test calls Loader.Start, sets up
 * colliders, drops, status effects or doors, steps frames with StandIn, and checks positions,
 * components, custom data or ZDO state. Keep Rested is tested across a simulated logout:
 * StandInGame.Logout writes the player data, and Loader.Start(player: ...) loads it into a new
 * session.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace NorvaRex.Tests
{
    /// <summary>The world jobs: Camera Clip Fix, Item Pickup Fix, Keep Rested, Auto Close Doors and Achievement Keeper.</summary>
    public class WorldTests
    {
        /// <summary>
        /// The custom data key the rested state is saved under. The tests read it to see whether a
        /// save happened.
        /// </summary>
        private const string RestedKey = "fentetor_keeprested";

        private static Player Me => Player.m_localPlayer;

        // ---- Camera Clip Fix: the player stands at the origin, eye 1.8 up, the camera 4 m behind (-z) the offset eye 2.05 up.

        private static void Block(Vector3 center, Vector3 size, int layer = 0)
        {
            // A plain box collider on the given layer. Layer 0 blocks the camera; the test with
            // layer 3 shows that one does not.
            var go = new GameObject("Block") { layer = layer };
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        private static Vector3 CameraAt()
        {
            StandIn.Frame();
            return GameCamera.instance.transform.position;
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Positions are compared within 1 mm, since the expected values are rounded to four
            // decimals.
            Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");
        }

        private static void At(float y, float z, Vector3 camera) => Near(new Vector3(0f, y, z), camera);

        [Fact]
        public void TheCameraStopsTheGapShortOfAWallBetweenItAndTheEye()
        {
            Loader.Start();
            // Default gap: the near face is at z = -1.9, so the camera stops at z = -1.7, 0.2
            // short.
            Block(new Vector3(0f, 2.5f, -2f), new Vector3(10f, 5f, 0.2f));   // its near face at z = -1.9

            At(2.05f, -1.7f, CameraAt());
            // Near clipping follows the moved camera, which now has the wall within reach.
            Assert.Equal(0.1f, GameCamera.instance.GetComponent<Camera>().nearClipPlane, 3);

            Loader.Setting("Camera Clip Fix - General", "Gap to floors and walls (m)").BoxedValue = 0.5f;
            // With a 0.5 m gap the camera stops at -1.9 + 0.5 = -1.4.
            At(2.05f, -1.4f, CameraAt());
        }

        [Fact]
        public void AnOffsetEyeInsideSomethingCastsFromTheEyeAndAStartInsideCastsARayLessTheNearClip()
        {
            // From the eye (0, 1.8, 0) toward (0, 2.05, -4): the direction is (0, 0.06238, -0.99805).
            Loader.Start();
            Block(new Vector3(0f, 2.5f, -2f), new Vector3(10f, 5f, 0.2f));
            // A beam around the offset eye, 0.21 above the eye: the sphere from the eye passes under it.
            Block(new Vector3(0f, 2.055f, 0f), new Vector3(2f, 0.09f, 0.2f));
            // The camera stays on the eye-to-camera line: at z = -1.7 the distance along it is 1.7
            // / 0.99805 = 1.7033, so y = 1.8 + 1.7033 × 0.06238 = 1.9063.
            At(1.9063f, -1.7f, CameraAt());

            // A beam 0.1 above the eye: the eye's sphere is inside it, so a ray goes to the wall
            // (1.9037 along) and the camera stops the near clip distance (0.1) short of the hit.
            Loader.Start();
            Block(new Vector3(0f, 2.5f, -2f), new Vector3(10f, 5f, 0.2f));
            Block(new Vector3(0f, 2f, 0f), new Vector3(2f, 0.2f, 0.2f));
            // 1.9037 less 0.1 is 1.8037 along, giving y = 1.8 + 1.8037 × 0.06238 = 1.9125 and z =
            // -1.8037 × 0.99805 = -1.8002.
            At(1.9125f, -1.8002f, CameraAt());
        }

        [Fact]
        public void FirstPersonTheIntroAndAClearViewAreLeftAsTheGameHasThem()
        {
            Loader.Start();
            // A wall on a layer that does not block the camera leaves the view clear.
            Block(new Vector3(0f, 2.5f, -2f), new Vector3(10f, 5f, 0.2f), 3);
            At(2.05f, -4f, CameraAt());

            Block(new Vector3(0f, 2.5f, -2f), new Vector3(10f, 5f, 0.2f));
            Me.m_intro = true;
            // During the intro the blocking wall is ignored, and the camera keeps its full 4 m.
            At(2.05f, -4f, CameraAt());

            // First person: the camera at the eye, a thin floor 0.21 below the offset eye in between.
            Me.m_intro = false;
            GameCamera.instance.m_distance = 0f;
            Block(new Vector3(0f, 1.835f, 0f), new Vector3(2f, 0.01f, 2f));
            // At zero distance the camera stays at the eye, even with a floor between it and the
            // offset eye.
            At(1.8f, 0f, CameraAt());
        }

        // ---- Item Pickup Fix

        private static ItemDrop Prefab(string name, Vector3 colliderAt = default, Bounds? mesh = null, bool meshActive = true)
        {
            ItemDrop prefab = StandInGame.Item(name, ItemDrop.ItemData.ItemType.Material);
            var holder = new GameObject("Collider");
            holder.transform.SetParent(prefab.transform, false);
            holder.transform.localPosition = colliderAt;
            // A MeshCollider with no mesh assigned is the shapeless collider the module replaces.
            // The material is set so the test can check it carries over.
            holder.AddComponent<MeshCollider>().sharedMaterial = new PhysicMaterial();
            if (mesh.HasValue)
            {
                var model = new GameObject("Model");
                model.transform.SetParent(prefab.transform, false);
                model.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                // Only the mesh's bounds are set; they are what the fitted box is measured
                // against.
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = mesh.Value };
                model.SetActive(meshActive);
            }
            return prefab;
        }

        private static ItemDrop Drop(ItemDrop prefab, Vector3 at)
        {
            ItemDrop drop = ItemDrop.DropItem(prefab.m_itemData, 1, at, Quaternion.identity);
            StandIn.Frame();
            return drop;
        }

        private static BoxCollider BoxOf(ItemDrop drop)
        {
            // After the fix, no solid mesh collider without a mesh may be left, and exactly one
            // box must exist.
            Assert.DoesNotContain(drop.GetComponentsInChildren<MeshCollider>(true), c => !c.isTrigger && c.sharedMesh == null);
            return drop.GetComponentsInChildren<BoxCollider>(true).Single();
        }

        private static int Logged(string prefab) =>
            BepInEx.Logging.Logger.Lines.Count(l => l.Contains(prefab + " (") && l.Contains("has a collider without a shape"));

        [Fact]
        public void ADropWithAShapelessColliderGetsABoxFittedToItsMeshLoggedOncePerPrefab()
        {
            Loader.Start();
            ItemDrop prefab = Prefab("PickupFixLost", mesh: new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(0.4f, 0.2f, 0.6f)));

            Drop(prefab, new Vector3(5f, 0f, 5f));
            ItemDrop second = Drop(prefab, new Vector3(7f, 0f, 5f));

            BoxCollider box = BoxOf(second);
            // Mesh centre 0.1 plus the model's 0.05 offset gives a box centre of 0.15. The size is
            // the mesh's own.
            Near(new Vector3(0f, 0.15f, 0f), box.center);
            Near(new Vector3(0.4f, 0.2f, 0.6f), box.size);
            Assert.True(Physics.Raycast(new Vector3(7f, 5f, 5f), new Vector3(0f, -1f, 0f), out RaycastHit hit, 10f, 1, QueryTriggerInteraction.Ignore));
            // The box top is at 0.15 + 0.1 = 0.25, so a ray from y = 5 hits after 4.75.
            Assert.Equal(4.75f, hit.distance, 3);
            // Two drops of the same prefab still log a single line.
            Assert.Equal(1, Logged("PickupFixLost"));
        }

        [Fact]
        public void TheBoxIsInTheCollidersOwnSpaceTenCentimetresWithoutAMeshAndSolidShapedCollidersAreLeft()
        {
            Loader.Start();
            // A flat mesh on an inactive child, the collider on a child 0.1 up with its material.
            ItemDrop flat = Prefab("PickupFixFlat", new Vector3(0f, 0.1f, 0f), new Bounds(new Vector3(0f, 0.05f, 0f), new Vector3(0.4f, 0.02f, 0.6f)), false);
            flat.gameObject.AddComponent<MeshCollider>().isTrigger = true;
            ItemDrop bare = Prefab("PickupFixBare");
            ItemDrop fine = StandInGame.Item("PickupFixFine", ItemDrop.ItemData.ItemType.Material);
            fine.gameObject.AddComponent<MeshCollider>().isTrigger = true;
            fine.gameObject.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };

            ItemDrop drop = Drop(flat, new Vector3(5f, 0f, 5f));
            BoxCollider box = BoxOf(drop);
            Near(Vector3.zero, box.center);
            // The mesh centre 0.05 plus the model offset 0.05 is 0.1, which the collider's own 0.1
            // offset cancels, so the centre is zero. The 0.02 thickness comes out as 0.05 in the
            // test's expected size.
            Near(new Vector3(0.4f, 0.05f, 0.6f), box.size);
            PhysicMaterial material = flat.transform.Find("Collider").GetComponent<MeshCollider>().sharedMaterial;
            Assert.Same(material, box.sharedMaterial);
            Assert.NotNull(material);
            box = BoxOf(Drop(bare, new Vector3(6f, 0f, 5f)));
            Near(Vector3.zero, box.center);
            // With no mesh to measure, the box is 0.1 on each side at the collider's origin.
            Near(Vector3.one * 0.1f, box.size);
            ItemDrop left = Drop(fine, new Vector3(7f, 0f, 5f));
            Assert.Empty(left.GetComponentsInChildren<BoxCollider>(true));
            // A trigger plus a collider with a mesh is left untouched, and nothing is logged for
            // it.
            Assert.Equal(2, left.GetComponentsInChildren<MeshCollider>(true).Length);
            Assert.Equal(0, Logged("PickupFixFine"));
        }

        [Fact]
        public void DropsAlreadyInTheWorldAreFixedWhenTheModuleStarts()
        {
            Loader.Start("[Modules]\nItem Pickup Fix = false\n");
            ItemDrop drop = Drop(Prefab("PickupFixOld"), new Vector3(5f, 0f, 5f));
            Assert.Empty(drop.GetComponentsInChildren<BoxCollider>(true));

            Loader.Setting("Modules", "Item Pickup Fix").BoxedValue = true;
            StandIn.Frame();
            // The drop made while the module was off gets its box one frame after the module is
            // switched on.
            Near(Vector3.one * 0.1f, BoxOf(drop).size);
        }

        // The quick slot keys are looked up once a game session; each test's world is a new session.
        private static ItemDrop.ItemData QuickSlot2Helmet()
        {
            // Clearing the static _quickKeys by reflection makes the next press look the keys up
            // again for this session.
            typeof(ItemPickupFix.Plugin).GetField("_quickKeys", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            StandInGame.Item("QuickHelmet", ItemDrop.ItemData.ItemType.Helmet);
            ItemDrop.ItemData helmet = Me.GetInventory().AddItem("QuickHelmet", 1, 1, 0, 0L, "", false, false);
            // A y equal to the grid height puts the helmet in the row below the grid, at column 1:
            // quick slot 2.
            helmet.m_gridPos = new Vector2i(1, Me.GetInventory().GetHeight());
            return helmet;
        }

        private static void Press(params KeyCode[] held)
        {
            foreach (KeyCode key in held)
                ZInput.HoldKey(key);
            // Extra keys are held while V is pressed, so a shortcut such as Shift + V can be
            // tested. Releasing them and stepping two more frames gives each press its own frames.
            ZInput.PressKey(KeyCode.V);
            StandIn.Frame();
            foreach (KeyCode key in held)
                ZInput.ReleaseKey(key);
            StandIn.Frames(2);
        }

        [Fact]
        public void TheQuickSlotKeyVUsesItsSlotWithoutSwitchingAutoPickup()
        {
            Loader.Start();
            ItemDrop.ItemData helmet = QuickSlot2Helmet();

            Press();
            Assert.True(Me.IsItemEquiped(helmet));
            Assert.True(Me.m_enableAutoPickup);
        }

        [Fact]
        public void AutoPickupSwitchesWhenTheSettingIsOffTheSlotKeyIsAnotherOrEquipmentSlotsIsMissing()
        {
            Loader.Start();
            ItemDrop.ItemData helmet = QuickSlot2Helmet();
            ConfigEntryBase setting = Loader.Setting("Item Pickup Fix - General", "Quick slot keys leave auto pickup alone");
            setting.BoxedValue = false;
            Press();
            Assert.True(Me.IsItemEquiped(helmet));
            // With the setting off, V both equips the helmet and switches auto pickup, here from
            // on to off.
            Assert.False(Me.m_enableAutoPickup);

            // Rebound to Shift + V, the slot's entry counts at once: V alone is the game's again.
            setting.BoxedValue = true;
            ConfigFile slots = Chainloader.PluginInfos["cdev.equipmentslots"].Instance.Config;
            slots.First(e => e.Key.Key == "Quick slot 2").Value.BoxedValue = new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift);
            Press();
            // V alone switches auto pickup back on, and Shift + V then uses the slot, taking the
            // helmet off, without switching it.
            Assert.True(Me.m_enableAutoPickup);
            Press(KeyCode.LeftShift);
            Assert.True(Me.m_enableAutoPickup);
            Assert.False(Me.IsItemEquiped(helmet));

            // Without the equipment slots mod, V is only the game's auto pickup key again.
            Loader.Start(leftOut: new[] { "EquipmentSlots" });
            QuickSlot2Helmet();
            Press();
            Assert.False(Me.m_enableAutoPickup);
        }

        // ---- Keep Rested

        private static StatusEffect Rested => Me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);

        private static void Rest() => Me.GetSEMan().AddStatusEffect("Cozy".GetStableHashCode());

        [Fact]
        public void RestedStaysWithItsRemainingTimeAcrossALogout()
        {
            Loader.Start();
            Me.m_comfortLevel = 3;
            Rest();
            // 20 frames of 0.5 s while resting; the comfort level of 3 is set before resting
            // starts.
            StandIn.Frames(20, 0.5f);
            Me.GetSEMan().RemoveStatusEffect("Cozy".GetStableHashCode());
            StandIn.Frames(200, 0.5f);
            // 200 frames of 0.5 s make 100 s, and 380 s are left of a 480 s rested effect.
            Assert.Equal(380f, Rested.GetRemaningTime(), 3);

            Loader.Start(player: StandInGame.Logout());
            Assert.Equal(380f, Rested.GetRemaningTime(), 1);
            Assert.Equal(480f, Rested.m_ttl);
            Assert.Equal(0, Me.GetComfortLevel());
            // Loading consumes the saved entry and resets the comfort level to 0, yet the rested
            // time and length come back.
            Assert.False(Me.m_customData.ContainsKey(RestedKey));
        }

        [Fact]
        public void NothingIsSavedAtOneSecondOrLessOrWhenDead()
        {
            Loader.Start();
            Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            StandIn.Frame(298.5f);
            StandInGame.Logout();
            // 298.5 s into a 300 s effect, 1.5 s remain. The saved text holds the remaining time
            // and the 300 s length, separated by semicolons.
            Assert.Equal("1.5;300;0", Me.m_customData[RestedKey]);

            // What the last save kept goes too.
            StandIn.Frame(0.5f);
            StandInGame.Logout();
            // At 1.0 s remaining the save stores nothing and also removes the entry from the
            // previous save.
            Assert.False(Me.m_customData.ContainsKey(RestedKey));

            Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            StandInGame.Logout();
            Assert.True(Me.m_customData.ContainsKey(RestedKey));
            Me.SetHealth(0f);
            StandInGame.Logout();
            // A dead player's save removes the entry as well.
            Assert.False(Me.m_customData.ContainsKey(RestedKey));
        }

        [Fact]
        public void ALaterSpawnRestoresNothingAndConsumesTheData()
        {
            Loader.Start();
            Me.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            StandInGame.Logout();   // a save while playing
            Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested);

            Me.OnSpawned();
            // A spawn that is not a load after logout restores nothing, yet removes the entry.
            Assert.Null(Rested);
            Assert.False(Me.m_customData.ContainsKey(RestedKey));
        }

        [Theory]
        [InlineData("300;300")]
        [InlineData("x;300;2")]
        [InlineData("0;300;2")]
        public void MalformedDataRestoresNothingAndIsConsumed(string data)
        {
            Loader.Start("[Modules]\nKeep Rested = false\n");
            Me.m_customData[RestedKey] = data;

            Loader.Start(player: StandInGame.Logout());
            Assert.Null(Rested);
            Assert.False(Me.m_customData.ContainsKey(RestedKey));
        }

        [Theory]
        [InlineData(1f, 20f)]
        [InlineData(4f, 5f)]
        public void RestingTurnsIntoRestedRestSpeedTimesFaster(float speed, float seconds)
        {
            Loader.Start();
            Loader.Setting("Keep Rested - Resting", "Rest speed").BoxedValue = speed;
            Rest();

            StandIn.Frame(seconds - 0.5f);
            // Resting for 20 / speed seconds turns into rested: 20 s at speed 1, 5 s at speed 4.
            // Half a second before that it has not yet turned.
            Assert.Null(Rested);
            StandIn.Frame(0.5f);
            Assert.NotNull(Rested);
        }

        // ---- Auto Close Doors: a door 2 m ahead, within the player's reach and out of its doorway.

        private static int State(Door door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state);

        private static void Use()
        {
            ZInput.PressButton("Use");
            StandIn.Frame();
        }

        /// <summary>
        /// Steps of 0.25 s, four per second, e.g. 14 s is 56 frames.
        /// </summary>
        private static void Wait(float seconds) => StandIn.Frames((int)(seconds * 4f), 0.25f);

        [Fact]
        public void ABuiltDoorClosesFifteenSecondsAfterOpening()
        {
            Loader.Start();
            Door door = StandInGame.Door(new Vector3(0f, 0f, 2f));
            Use();
            Assert.NotEqual(0, State(door));

            Wait(14f);
            Assert.NotEqual(0, State(door));
            Wait(2f);
            // The door is still open after 14 s and closed by 16 s, which brackets the 15 s delay.
            Assert.Equal(0, State(door));
        }

        [Fact]
        public void ADoorStaysOpenWhileACharacterStandsInItsDoorwayAndClosesOnceItIsClear()
        {
            Loader.Start();
            Door door = StandInGame.Door(new Vector3(0f, 0f, 2f));
            Humanoid greyling = StandInGame.Character(new Vector3(0.5f, 0f, 2.5f));
            Use();

            Wait(20f);
            Assert.NotEqual(0, State(door));
            greyling.transform.position = new Vector3(0f, 0f, 6f);
            Wait(0.5f);
            // After 20 s the character in the doorway still holds it open. Half a second after it
            // moves 6 m away, the door shuts.
            Assert.Equal(0, State(door));
        }

        [Fact]
        public void OnlyDoorsAPlayerBuiltCloseTheOwnerClaimedAndTheTimeCountsFromTheLastOpening()
        {
            Loader.Start();
            Door door = StandInGame.Door(new Vector3(0f, 0f, 2f));
            Door world = StandInGame.Door(new Vector3(-4f, 0f, 0f));
            // Creator 0 marks a door no player built; it must stay open.
            world.GetComponent<Piece>().SetCreator(0L);
            world.Interact(Me, false, false);
            Use();
            Wait(10f);
            Use();   // closed by hand
            Wait(1f);
            Use();
            // Another peer now owns the door. It still closes 15 s after the last opening, not the
            // first, and the closing takes ownership.
            door.GetComponent<ZNetView>().GetZDO().SetOwner(StandInGame.SessionId + 1000);

            Wait(14f);
            Assert.NotEqual(0, State(door));
            Wait(2f);
            Assert.Equal(0, State(door));
            Assert.True(door.GetComponent<ZNetView>().IsOwner());
            Assert.NotEqual(0, State(world));
        }

        // ---- Achievement Keeper

        [Fact]
        public void TheGameIsNotMarkedModdedWhileAchievementKeeperRuns()
        {
            Loader.Start();
            Assert.False(Game.isModded);
        }

        [Fact]
        public void TheLoadersMarkStaysWithoutAchievementKeeperAndComesBackWhenItStops()
        {
            Loader.Start("[Modules]\nAchievement Keeper = false\n");
            // With Achievement Keeper off from the start, the game stays marked as modded.
            Assert.True(Game.isModded);

            Loader.Setting("Modules", "Achievement Keeper").BoxedValue = true;
            StandIn.Frame();
            Assert.False(Game.isModded);
            Loader.Setting("Modules", "Achievement Keeper").BoxedValue = false;
            StandIn.Frame();
            // Stopping the module again restores the modded mark.
            Assert.True(Game.isModded);
        }
    }
}
