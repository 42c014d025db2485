// Stand-in for the game's alarm clock: the AlarmClockScenario scenario module with its alarm type
// registry, active alarms and alarm sprites, its audio controller (on a persistent audio object),
// maneuver alarms that follow the maneuver events, and KSP's DictionaryValueList.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ScenarioModule : MonoBehaviour { }

public partial class AlarmClockScenario : ScenarioModule
{
    private AlarmClockScenarioAudio audioController;
    private DictionaryValueList<Type, AlarmTypeBase> alarmTypeList = new DictionaryValueList<Type, AlarmTypeBase>();
    private DictionaryValueList<uint, AlarmTypeBase> alarms = new DictionaryValueList<uint, AlarmTypeBase>();
    private AlarmClockSprites alarmSprites = new AlarmClockSprites();
    private uint nextId = 1;
    public static AlarmClockScenario Instance { get; private set; }
    public static AlarmClockScenarioAudio AudioController => Instance != null ? Instance.audioController : null;

    private void Awake()
    {
        Instance = this;
        var audio = new GameObject("AlarmClockAudio");
        DontDestroyOnLoad(audio);
        audioController = audio.AddComponent<AlarmClockScenarioAudio>();
        foreach (AlarmTypeBase type in new AlarmTypeBase[] { new AlarmTypeRaw(), new AlarmTypeManeuver() })
            alarmTypeList.Add(type.GetType(), type);
        foreach (string name in new[] { "raw", "maneuver" }) {
            var texture = new Texture2D(32, 32) { name = "alarm-" + name };
            alarmSprites.Add(name, Sprite.Create(texture, new Rect(0, 0, 32, 32), Vector2.zero));
        }
    }

    public uint AddAlarm(AlarmTypeBase alarm)
    {
        alarm.Id = nextId++;
        alarms.Add(alarm.Id, alarm);
        return alarm.Id;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

public partial class AlarmClockSprites
{
    private IDictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
    public void Add(string name, Sprite sprite) => _sprites[name] = sprite;
    public Sprite Get(string name) => _sprites.TryGetValue(name, out Sprite sprite) ? sprite : null;
}

public partial class AlarmClockScenarioAudio : MonoBehaviour
{
    private AudioSource audioSource;
    private void Awake() => audioSource = gameObject.AddComponent<AudioSource>();
    public void Ring() => audioSource.Play();
}

public abstract partial class AlarmTypeBase
{
    public uint Id;
    public string title;
    public double ut;
}

public partial class AlarmTypeRaw : AlarmTypeBase { }

/// <summary>Follows the maneuver events for its vessel from creation on.</summary>
public partial class AlarmTypeManeuver : AlarmTypeBase
{
    public Vessel vessel;
    public int nodeChanges;

    public AlarmTypeManeuver()
    {
        GameEvents.onManeuverAdded.Add(OnManeuverNodeChanged);
        GameEvents.onManeuverRemoved.Add(OnManeuverNodeChanged);
    }

    private void OnManeuverNodeChanged(Vessel changed, PatchedConicSolver solver)
    {
        if (vessel == null || changed == vessel) nodeChanges++;
    }
}

public partial class PatchedConicSolver : MonoBehaviour { }

public partial class DictionaryValueList<TKey, TValue>
{
    private readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    private readonly List<TValue> list = new List<TValue>();
    public List<TValue> Values => list;
    public int Count => list.Count;
    public TValue this[TKey key] => dict[key];
    public bool Contains(TKey key) => dict.ContainsKey(key);
    public void Add(TKey key, TValue value) { dict.Add(key, value); list.Add(value); }
    public bool Remove(TKey key)
    {
        if (!dict.TryGetValue(key, out TValue value)) return false;
        dict.Remove(key);
        list.Remove(value);
        return true;
    }
}
