// Stand-in for the game's in-game map: Map, MapValuable, DirtFinderMapPlayer and RenderTextureMain.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The local player's map. Holding Tab shows it (Active). Valuables put on it get a MapValuable marker under
/// OverLayerParent, placed at their position scaled by Scale.
/// </summary>
public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    public Transform OverLayerParent;
    public float Scale = 0.1f;
    public bool GenerationReady { get; set; }
    bool keyHeld;

    void Awake()
    {
        Instance = this;
        if (!OverLayerParent)
        {
            OverLayerParent = transform.Find("Over Layer");
            if (!OverLayerParent)
            {
                OverLayerParent = new GameObject("Over Layer").transform;
                OverLayerParent.SetParent(transform, false);
            }
        }
    }

    void Update()
    {
        if (!GenerationReady && LevelGenerator.Instance && LevelGenerator.Instance.Generated) GenerationReady = true;
        bool held = Keyboard.current != null && Keyboard.current[Key.Tab].isPressed;
        if (held != keyHeld) { keyHeld = held; Active = held; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddValuable(ValuableObject _valuable)
    {
        if (!_valuable || !OverLayerParent) return;
        GameObject marker = new GameObject("Map Valuable " + _valuable.name);
        marker.transform.SetParent(OverLayerParent, false);
        MapValuable mapValuable = marker.AddComponent<MapValuable>();
        mapValuable.target = _valuable;
        mapValuable.Place();
    }

    public bool HasValuable(ValuableObject valuable)
    {
        if (!OverLayerParent) return false;
        foreach (MapValuable marker in OverLayerParent.GetComponentsInChildren<MapValuable>(true))
            if (marker.target == valuable) return true;
        return false;
    }

    public Vector3 MapPosition(Vector3 world) => new Vector3(world.x, 0f, world.z) * Scale;
}

/// <summary>A valuable's marker on the map; it follows its valuable and goes away with it.</summary>
public class MapValuable : MonoBehaviour
{
    public ValuableObject target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { Place(); }

    void Update()
    {
        if (!target) { Destroy(gameObject); return; }
        Place();
    }

    public void Place()
    {
        if (target && Map.Instance) transform.localPosition = Map.Instance.MapPosition(target.transform.position);
    }
}

/// <summary>
/// The local player's mark on the map; it follows the player and carries the "Dirt Finder Map Camera", an
/// orthographic camera looking down into a render texture, which renders only while the map is shown.
/// </summary>
public class DirtFinderMapPlayer : MonoBehaviour
{
    public static DirtFinderMapPlayer Instance;
    public Camera mapCamera;

    void Awake()
    {
        Instance = this;
        Transform child = transform.Find("Dirt Finder Map Camera");
        if (child) mapCamera = child.GetComponent<Camera>();
        if (!mapCamera)
        {
            GameObject go = new GameObject("Dirt Finder Map Camera");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 10f, 0f);
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            mapCamera = go.AddComponent<Camera>();
            mapCamera.orthographic = true;
            mapCamera.targetTexture = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        }
        mapCamera.enabled = false;
    }

    void LateUpdate()
    {
        if (PlayerAvatar.instance)
        {
            transform.position = PlayerAvatar.instance.transform.position;
            transform.rotation = Quaternion.Euler(0f, PlayerAvatar.instance.transform.eulerAngles.y, 0f);
        }
        if (mapCamera) mapCamera.enabled = Map.Instance && Map.Instance.Active;
    }
}

/// <summary>The screen image the main camera renders into (a RawImage on the same object).</summary>
public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    public UnityEngine.UI.RawImage rawImage;

    void Awake()
    {
        instance = this;
        rawImage = GetComponent<UnityEngine.UI.RawImage>();
    }
}
