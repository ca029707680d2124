/*
 * Checks the plug-in against the stubs: the tests expect it to hold back an extraction point's
 * Success while the point is Active, not a shop, and run by the host. They also expect it to spawn
 * a neutralized copy of the hidden enemy below the point's screens. Holding that prop for two
 * seconds should confirm the extraction when the goal is met, or move the point to Warning when it
 * is not. Each test builds a point with NewPoint, plays frames through Frames (which advance the
 * static Time.time and call the point's Update), and reads the plug-in's per-point state through
 * ConfirmTracker.GetOrCreate. The Photon flags, Time.time and Resources.Assets are all static, so
 * parallel runs are disabled and the constructor resets the Photon flags. Time.time is never
 * reset, so tests only measure time relative to their own frames.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtractionConfirm.Tests
{
    // Each test loads the plug-in as BepInEx does and unloads it after, then plays frames as
    // Unity's player loop would.
    public class ExtractionConfirmTests : IDisposable
    {
        private const string PrefabPath = "enemies/Enemy - Hidden";
        /// <summary>
        /// A quarter second is exact in binary, so Frames runs exactly seconds / 0.25 frames: 1 s
        /// gives four frames and 2.25 s gives nine.
        /// </summary>
        private const float FrameSeconds = 0.25f;

        private readonly GameObject _manager;
        private readonly TruckScreenText _truck;

        public ExtractionConfirmTests()
        {
            // With OfflineMode false, each Photon getter returns just its own flag, so every test
            // starts disconnected and outside a room.
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.IsConnected = false;
            PhotonNetwork.InRoom = false;
            PhotonNetwork.IsMasterClient = false;

            _manager = new GameObject("BepInEx_Manager");
            // The stub's AddComponent runs the plug-in's Awake at once, just as BepInEx's load
            // would.
            _manager.AddComponent<Plugin>();

            _truck = new GameObject("Truck Screen").AddComponent<TruckScreenText>();
            // Only these two sounds are set; the tests look for the charge loop and the fail
            // message, and the other two sounds stay null.
            _truck.chargeChatLoop = NewSound();
            _truck.chatMessageResultFail = NewSound();
        }

        public void Dispose()
        {
            // When a test has already destroyed the manager, Destroy sees it compare equal to null
            // and does nothing, so this second unload is harmless.
            UnityEngine.Object.Destroy(_manager);
        }

        [Fact]
        public void LoadHoldsBackAutomaticSuccessAndUnloadLetsItThrough()
        {
            // A haul of 100 meets the goal of 100, so the game's Update would call
            // StateSet(Success). A state still Active shows the gate held it back.
            ExtractionPoint point = NewPoint(true);
            point.Update();
            Assert.Equal(ExtractionPoint.State.Active, point.currentState);

            UnityEngine.Object.Destroy(_manager);
            point.Update();
            Assert.Equal(ExtractionPoint.State.Success, point.currentState);
        }

        [Fact]
        public void GateBlocksSuccessOnlyForAnActiveNonShopPointOnTheHost()
        {
            ExtractionPoint host = NewPoint(true);
            // StateSet is called directly rather than through Update, so this checks the gate on
            // StateSet itself.
            host.StateSet(ExtractionPoint.State.Success);
            Assert.Equal(ExtractionPoint.State.Active, host.currentState);

            ExtractionPoint shop = NewPoint(true);
            shop.isShop = true;
            shop.StateSet(ExtractionPoint.State.Success);
            Assert.Equal(ExtractionPoint.State.Success, shop.currentState);

            ExtractionPoint idle = NewPoint(true);
            // The field is assigned directly so that no StateSet call passes through the gate
            // before the one under test.
            idle.currentState = ExtractionPoint.State.Idle;
            idle.StateSet(ExtractionPoint.State.Success);
            Assert.Equal(ExtractionPoint.State.Success, idle.currentState);

            // After this the process is connected and in a room but is not the master client.
            PlayClient();
            ExtractionPoint client = NewPoint(true);
            client.StateSet(ExtractionPoint.State.Success);
            Assert.Equal(ExtractionPoint.State.Success, client.currentState);
        }

        [Fact]
        public void SpawnPutsThePropBelowTheEmojiScreen()
        {
            ExtractionPoint point = NewPoint(false);
            point.Update();
            // The emoji screen sits at y 3, so the expected y of 1.75 puts the prop 1.25 below it.
            Assert.Equal(new Vector3(4f, 1.75f, 2f), Prop(point).transform.position);
        }

        [Fact]
        public void SpawnFallsBackToTheGoalScreenThenThePlatform()
        {
            ExtractionPoint noEmoji = NewPoint(false);
            noEmoji.emojiScreen = null;
            noEmoji.Update();
            // Without the emoji screen, the prop takes the goal screen's own position of y 2.5
            // with no offset.
            Assert.Equal(new Vector3(4f, 2.5f, 2f), Prop(noEmoji).transform.position);

            ExtractionPoint noScreens = NewPoint(false);
            noScreens.emojiScreen = null;
            noScreens.haulGoalScreen = null;
            noScreens.Update();
            // Without either screen, the prop sits 0.5 above the platform's y of 0.
            Assert.Equal(new Vector3(4f, 0.5f, 2f), Prop(noScreens).transform.position);
        }

        [Fact]
        public void NoPropForAShopPointOrOnAClient()
        {
            ExtractionPoint shop = NewPoint(false);
            shop.isShop = true;
            shop.Update();
            Assert.Null(Prop(shop));

            PlayClient();
            ExtractionPoint client = NewPoint(false);
            client.Update();
            Assert.Null(Prop(client));
        }

        [Fact]
        public void OfflineSpawnIsLocalAndTheMasterClientSpawnsThroughPhoton()
        {
            ExtractionPoint offline = NewPoint(false);
            offline.Update();
            // Here Photon is neither connected nor in offline mode. The expected IsMine of false
            // shows the prop was not made through the stub's PhotonNetwork.Instantiate, which
            // marks every view as its own.
            Assert.False(Prop(offline).GetComponent<PhotonView>().IsMine);

            PhotonNetwork.IsConnected = true;
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = true;
            ExtractionPoint master = NewPoint(false);
            master.Update();
            Assert.True(Prop(master).GetComponent<PhotonView>().IsMine);
        }

        [Fact]
        public void MissingPrefabSpawnsNothingAndRetriesAfterASecond()
        {
            // The prefab is taken out of the shared table for the first spawn only, and the
            // finally block puts it back so a failed assertion cannot leave later tests without
            // it.
            UnityEngine.Object prefab = Resources.Assets[PrefabPath];
            Resources.Assets.Remove(PrefabPath);
            ExtractionPoint point = NewPoint(false);
            try
            {
                point.Update();
                Assert.Null(Prop(point));
            }
            finally
            {
                Resources.Assets[PrefabPath] = prefab;
            }

            // The first attempt happened at the starting time T. Frames at T+0.25, T+0.5 and
            // T+0.75 bring no prop, and the frame at T+1.0 does, so a retry waits a full second.
            Frames(point, 0.75f);
            Assert.Null(Prop(point));
            Frames(point, FrameSeconds);
            Assert.NotNull(Prop(point));
        }

        [Fact]
        public void NeutralizeDisablesTheEnemyAndLeavesThePrefabUnchanged()
        {
            ExtractionPoint point = NewPoint(false);
            point.Update();
            GameObject prop = Prop(point);
            // This is the very object the spawn copied from, so the asserts below check that the
            // plug-in's changes landed on the copy only.
            GameObject prefab = Resources.Load<GameObject>(PrefabPath);

            Assert.False(prop.GetComponent<EnemyHidden>().enabled);
            Assert.True(prop.GetComponent<PhysGrabObject>().enabled);
            Assert.True(prop.GetComponent<PhotonView>().enabled);
            Assert.True(prop.GetComponent<AudioSource>().mute);
            Assert.True(prop.GetComponent<Rigidbody>().isKinematic);
            MeshCollider mesh = prop.GetComponentInChildren<MeshCollider>(true);
            Assert.False(mesh.enabled);
            Assert.False(mesh.gameObject.GetComponent<Renderer>().enabled);
            // This picks the one renderer not on the mesh child, which is the Body's. The prefab
            // keeps it disabled and inactive; on the prop it must be enabled and found by a search
            // that skips inactive objects.
            Renderer body = prop.GetComponentsInChildren<Renderer>(true).Single(r => r.gameObject != mesh.gameObject);
            Assert.True(body.enabled);
            Assert.Contains(body, prop.GetComponentsInChildren<Renderer>(false));
            CapsuleCollider capsule = prop.GetComponent<CapsuleCollider>();
            // With the stub capsule's default radius of 0.5, the added box must be 3 wide.
            Assert.Equal(capsule.radius * 6f, prop.GetComponent<BoxCollider>().size.x);

            Assert.True(prefab.GetComponent<EnemyHidden>().enabled);
            Assert.False(prefab.GetComponent<AudioSource>().mute);
            MeshCollider prefabMesh = prefab.GetComponentInChildren<MeshCollider>(true);
            Assert.True(prefabMesh.enabled);
            Assert.Null(prefab.GetComponent<BoxCollider>());
            Renderer prefabBody = prefab.GetComponentsInChildren<Renderer>(true).Single(r => r.gameObject != prefabMesh.gameObject);
            Assert.False(prefabBody.enabled);
            Assert.DoesNotContain(prefabBody, prefab.GetComponentsInChildren<Renderer>(false));
        }

        [Fact]
        public void HoldingTwoSecondsWithTheGoalMetConfirmsWithARisingChargeLoop()
        {
            ExtractionPoint point = NewPoint(true);
            // The first Update spawns the prop, and only then does the state hold a grab object to
            // set.
            point.Update();
            GameObject prop = Prop(point);
            ConfirmTracker.GetOrCreate(point).GrabObject.grabbed = true;

            // One frame starts the charge loop at pitch 1. Four more frames put the pitch between
            // 1.4 and 1.6, and at 1.25 s of holding the point is still Active.
            Frames(point, FrameSeconds);
            AudioSource loop = HoldLoop(prop);
            Assert.Same(_truck.chargeChatLoop.Clip, loop.clip);
            Assert.True(loop.isPlaying);
            Assert.Equal(1f, loop.pitch);
            Frames(point, 1f);
            Assert.InRange(loop.pitch, 1.4f, 1.6f);
            Assert.Equal(ExtractionPoint.State.Active, point.currentState);

            // After 2.25 s of holding with the goal met, the point succeeds and no looping source
            // is left on the prop.
            Frames(point, 1f);
            Assert.Equal(ExtractionPoint.State.Success, point.currentState);
            Assert.Null(HoldLoop(prop));
        }

        [Fact]
        public void HoldingTwoSecondsShortOfTheGoalDeniesAndWarns()
        {
            ExtractionPoint point = NewPoint(false);
            point.Update();
            ConfirmTracker.GetOrCreate(point).GrabObject.grabbed = true;

            // Nine frames cover 2.25 s, past the two-second hold.
            Frames(point, 2f + FrameSeconds);

            Assert.Equal(ExtractionPoint.State.Warning, point.currentState);
            Assert.Contains(Prop(point).GetComponentsInChildren<AudioSource>(true),
                s => s.clip == _truck.chatMessageResultFail.Clip && s.isPlaying);
        }

        [Fact]
        public void ANewHoldNeedsAReleaseLongerThanTheGrace()
        {
            ExtractionPoint point = NewPoint(false);
            point.Update();
            HiddenState state = ConfirmTracker.GetOrCreate(point);
            state.GrabObject.grabbed = true;
            Frames(point, 2f + FrameSeconds);

            // Keeping hold after the denial must not start a new hold, so HoldStartTime stays
            // null.
            Frames(point, 1f);
            Assert.Null(state.HoldStartTime);
            // A single 0.25 s release falls within the grace period and still counts as the same
            // grab.
            Blip(point, state);
            Assert.Null(state.HoldStartTime);

            state.GrabObject.grabbed = false;
            // A 0.5 s release, two frames, is longer than the grace period, so the next grab
            // starts a new hold.
            Frames(point, 0.5f);
            state.GrabObject.grabbed = true;
            Frames(point, FrameSeconds);
            float? started = state.HoldStartTime;
            Assert.NotNull(started);

            // A short blip during a hold keeps its start time and its charge loop.
            Blip(point, state);
            Assert.Equal(started, state.HoldStartTime);
            Assert.NotNull(HoldLoop(state.SpawnedObject));

            state.GrabObject.grabbed = false;
            Frames(point, 0.5f);
            Assert.Null(state.HoldStartTime);
            Assert.Null(HoldLoop(state.SpawnedObject));
        }

        [Fact]
        public void CompleteRemovesThePropThroughPhotonAndNoneRespawns()
        {
            // Offline mode makes all three Photon getters return true, so this process counts as
            // the connected master client.
            PhotonNetwork.OfflineMode = true;
            ExtractionPoint point = NewPoint(false);
            point.Update();
            GameObject prop = Prop(point);

            point.StateSet(ExtractionPoint.State.Complete);
            point.Update();
            Assert.True(prop == null);

            point.StateSet(ExtractionPoint.State.Active);
            // Two seconds is eight frames, well past the one-second retry, yet no new prop appears
            // after Complete.
            Frames(point, 2f);
            Assert.Null(Prop(point));
        }

        // A non-shop Active point with an emoji screen at (4, 3, 2), a goal screen at (4, 2.5, 2)
        // and a platform at (4, 0, 2).
        private static ExtractionPoint NewPoint(bool goalMet)
        {
            ExtractionPoint point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            point.emojiScreen = NewTransform(new Vector3(4f, 3f, 2f));
            point.haulGoalScreen = NewTransform(new Vector3(4f, 2.5f, 2f));
            point.platform = NewTransform(new Vector3(4f, 0f, 2f));
            point.haulGoal = 100;
            // A haul of 99 is one short of the goal of 100.
            point.haulCurrent = goalMet ? 100 : 99;
            // The state is assigned directly so that no StateSet call happens while building the
            // point.
            point.currentState = ExtractionPoint.State.Active;
            return point;
        }

        private static Transform NewTransform(Vector3 position)
        {
            Transform transform = new GameObject("Screen").transform;
            transform.position = position;
            return transform;
        }

        private static Sound NewSound()
        {
            Sound sound = new Sound();
            sound.Clip = new AudioClip();
            return sound;
        }

        private static void PlayClient()
        {
            PhotonNetwork.IsConnected = true;
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = false;
        }

        private static void Frames(ExtractionPoint point, float seconds)
        {
            // Every frame moves the shared clock, so times measured by the plug-in keep increasing
            // across tests.
            for (float played = 0f; played < seconds; played += FrameSeconds)
            {
                Time.time += FrameSeconds;
                point.Update();
            }
        }

        // Lets go for a single frame, shorter than the release grace, then grabs again.
        private static void Blip(ExtractionPoint point, HiddenState state)
        {
            state.GrabObject.grabbed = false;
            Frames(point, FrameSeconds);
            state.GrabObject.grabbed = true;
        }

        private static GameObject Prop(ExtractionPoint point)
        {
            return ConfirmTracker.GetOrCreate(point).SpawnedObject;
        }

        private static AudioSource HoldLoop(GameObject prop)
        {
            // The charge loop is the only looping source the tests expect, so null means no hold
            // sound is playing.
            return prop.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.loop);
        }
    }
}
