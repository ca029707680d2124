// Plays BepInEx's and the game's part through the stand-ins in stubs/: loads the plug-in, runs one
// extraction point frame by frame while the player grabs the prop, then unloads the plug-in.
using System;
using System.Collections.Generic;
using ExtractionConfirm;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Each Step advances the shared clock by FrameSeconds per frame. Because 0.5 is exact in binary,
/// the loop in Step runs exactly seconds / 0.5 frames, so 2.5 s gives five frames with no drift.
/// </summary>
internal static class Program
{
    private const float FrameSeconds = 0.5f;

    /// <summary>
    /// These are the sources already reported. The stub's AudioSource stays isPlaying until Stop,
    /// so without this set a sound started in one step would be printed again in every later step.
    /// </summary>
    private static readonly HashSet<AudioSource> Heard = new HashSet<AudioSource>();

    private static ExtractionPoint _point;

    private static void Main()
    {
        Console.WriteLine("== BepInEx loads the plug-in");
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();

        // Each clip name given here is what Step prints when that sound starts at the prop,
        // because Sound.Play copies the clip onto the new source.
        TruckScreenText truck = new GameObject("Truck Screen").AddComponent<TruckScreenText>();
        truck.chargeChatLoop = NewSound("charge chat loop");
        truck.engineRevSound = NewSound("engine rev");
        truck.chatMessageResultSuccess = NewSound("chat success");
        truck.chatMessageResultFail = NewSound("chat fail");

        _point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        _point.emojiScreen = NewTransform("Emoji Screen", new Vector3(10f, 3f, 5f));
        _point.haulGoalScreen = NewTransform("Haul Goal Screen", new Vector3(10f, 2.5f, 5f));
        _point.platform = NewTransform("Platform", new Vector3(10f, 0f, 5f));
        // With 400 below the goal of 1000, the game's Update alone would leave the point Active.
        _point.haulGoal = 1000;
        _point.haulCurrent = 400;
        _point.StateSet(ExtractionPoint.State.Active);

        Step("The point is Active, short of its goal: the prop spawns below the emoji screen", false, FrameSeconds);
        // The prop exists only after the first Step's frame, so the state is read here rather than
        // before it.
        HiddenState hidden = ConfirmTracker.GetOrCreate(_point);
        Console.WriteLine("   prop at " + hidden.SpawnedObject.transform.position
            + ", enemy behaviour enabled: " + hidden.SpawnedObject.GetComponent<EnemyHidden>().enabled);

        Step("The player holds the prop for 2.5 s short of the goal", true, 2.5f);
        Step("The player lets go", false, FrameSeconds);

        // Puts the point back to Active. With 1200 ≥ 1000, the game's Update would now move it to
        // Success on its own.
        _point.StateSet(ExtractionPoint.State.Active);
        _point.haulCurrent = 1200;
        Step("The warning is over and the haul reaches the goal", false, FrameSeconds);

        Step("The player holds the prop for 2.5 s", true, 2.5f);

        _point.StateSet(ExtractionPoint.State.Complete);
        Step("The game completes the extraction", false, FrameSeconds);
        // A destroyed object compares equal to null through UnityEngine.Object's == operator, so
        // this prints True once the prop is removed.
        Console.WriteLine("   prop removed: " + (hidden.SpawnedObject == null));

        Console.WriteLine("== BepInEx unloads the plug-in");
        UnityEngine.Object.Destroy(manager);
        // Destroying the manager stands for BepInEx unloading the plug-in, and this checks that no
        // Harmony patches remain under the plug-in's id.
        Console.WriteLine("   patches left: " + Harmony.HasAnyPatches(Plugin.PluginGuid));
    }

    private static void Step(string title, bool grabbed, float seconds)
    {
        Console.WriteLine("== " + title);
        PhysGrabObject grabObject = ConfirmTracker.GetOrCreate(_point).GrabObject;
        // Before the prop spawns there is no grab object to set, so the first Step only plays its
        // frame.
        if (grabObject != null)
            grabObject.grabbed = grabbed;

        for (float played = 0f; played < seconds; played += FrameSeconds)
        {
            Time.time += FrameSeconds;
            _point.Update();
        }
        Console.WriteLine("   point state: " + _point.currentState);

        GameObject prop = ConfirmTracker.GetOrCreate(_point).SpawnedObject;
        if (prop == null)
            return;
        // Passing true includes inactive children, so sources on hidden parts of the prop are also
        // reported.
        foreach (AudioSource source in prop.GetComponentsInChildren<AudioSource>(true))
        {
            if (source.isPlaying && Heard.Add(source))
                Console.WriteLine("   sound started at the prop: " + source.clip.name);
        }
    }

    private static Sound NewSound(string name)
    {
        Sound sound = new Sound();
        sound.Clip = new AudioClip();
        sound.Clip.name = name;
        return sound;
    }

    private static Transform NewTransform(string name, Vector3 position)
    {
        Transform transform = new GameObject(name).transform;
        transform.position = position;
        return transform;
    }
}
