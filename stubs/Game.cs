// Stand-ins for the game R.E.P.O.'s own classes, which ship only with the game: the fields the
// plug-in reads by name, and the game's part of an extraction point's life.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Success,
        Warning,
        Complete,
    }

    public State currentState;
    public bool isShop;
    public int haulCurrent;
    public int haulGoal;
    public Transform platform;
    public Component haulGoalScreen;
    public Component tubeScreenText;
    public Component emojiScreen;
    public Light emojiLight;
    public float emojiLightIntensity = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        currentState = newState;
    }

    // An Active point whose haul has reached its goal succeeds on its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (currentState == State.Active && haulCurrent >= haulGoal)
            StateSet(State.Success);
    }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    public Sound chargeChatLoop;
    public Sound engineRevSound;
    public Sound chatMessageResultSuccess;
    public Sound chatMessageResultFail;

    private void Awake()
    {
        instance = this;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
}

public class StaticGrabObject : MonoBehaviour
{
    public bool grabbed;
}

public class Sound
{
    public AudioClip Clip;
    public float Volume = 1f;

    public AudioSource Play(Transform at, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        AudioSource source = at.gameObject.AddComponent<AudioSource>();
        source.clip = Clip;
        source.volume = Volume * volumeMultiplier;
        source.Play();
        return source;
    }
}

// The enemy's own behaviour, and the game's "enemies/Enemy - Hidden" asset that Resources serves.
public class EnemyHidden : MonoBehaviour
{
    internal static GameObject BuildPrefab()
    {
        GameObject root = new GameObject("Enemy - Hidden");
        root.AddComponent<PhotonView>();
        root.AddComponent<PhysGrabObject>();
        root.AddComponent<EnemyHidden>();
        root.AddComponent<AudioSource>();
        root.AddComponent<Rigidbody>();
        root.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);

        GameObject mesh = new GameObject("Mesh");
        mesh.transform.parent = root.transform;
        mesh.AddComponent<MeshCollider>();
        mesh.AddComponent<Renderer>();

        GameObject body = new GameObject("Body");
        body.transform.parent = root.transform;
        body.AddComponent<Renderer>().enabled = false;
        body.SetActive(false);
        return root;
    }
}
