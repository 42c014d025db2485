// Stand-in for the game's events (GameEvents and the EventData layout the plug-ins reflect on:
// a private List `events` of entries with `originator` and `evt`, and `numEventsFiring`).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BaseGameEvent
{
    public string EventName { get; }
    public BaseGameEvent(string eventName) { EventName = eventName; }
}

public partial class EventVoid : BaseGameEvent
{
    public delegate void OnEvent();
    public class EvtDelegate
    {
        public object originator;
        public OnEvent evt;
        public EvtDelegate(OnEvent evt) { this.evt = evt; originator = evt.Target; }
    }
    private List<EvtDelegate> events = new List<EvtDelegate>();
    private int numEventsFiring;
    public EventVoid(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { events.Add(new EvtDelegate(evt)); }
    public void Remove(OnEvent evt) { events.RemoveAll(e => e.evt == evt); }
    public void Fire()
    {
        numEventsFiring++;
        try {
            for (int i = events.Count - 1; i >= 0; i--) {
                if (i >= events.Count) continue;
                try { events[i].evt(); } catch (Exception error) { Debug.LogException(error); }
            }
        } finally { numEventsFiring--; }
    }
}

public partial class EventData<T> : BaseGameEvent
{
    public delegate void OnEvent(T data);
    public class EvtDelegate
    {
        public object originator;
        public OnEvent evt;
        public EvtDelegate(OnEvent evt) { this.evt = evt; originator = evt.Target; }
    }
    private List<EvtDelegate> events = new List<EvtDelegate>();
    private int numEventsFiring;
    public EventData(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { events.Add(new EvtDelegate(evt)); }
    public void Remove(OnEvent evt) { events.RemoveAll(e => e.evt == evt); }
    public void Fire(T data)
    {
        numEventsFiring++;
        try {
            for (int i = events.Count - 1; i >= 0; i--) {
                if (i >= events.Count) continue;
                try { events[i].evt(data); } catch (Exception error) { Debug.LogException(error); }
            }
        } finally { numEventsFiring--; }
    }
}

public partial class EventData<T, U> : BaseGameEvent
{
    public delegate void OnEvent(T data0, U data1);
    public class EvtDelegate
    {
        public object originator;
        public OnEvent evt;
        public EvtDelegate(OnEvent evt) { this.evt = evt; originator = evt.Target; }
    }
    private List<EvtDelegate> events = new List<EvtDelegate>();
    private int numEventsFiring;
    public EventData(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { events.Add(new EvtDelegate(evt)); }
    public void Remove(OnEvent evt) { events.RemoveAll(e => e.evt == evt); }
    public void Fire(T data0, U data1)
    {
        numEventsFiring++;
        try {
            for (int i = events.Count - 1; i >= 0; i--) {
                if (i >= events.Count) continue;
                try { events[i].evt(data0, data1); } catch (Exception error) { Debug.LogException(error); }
            }
        } finally { numEventsFiring--; }
    }
}

public static partial class GameEvents
{
    public class HostedFromToAction<A, B>
    {
        public A host; public B from; public B to;
        public HostedFromToAction(A host, B from, B to) { this.host = host; this.from = from; this.to = to; }
    }
    public class FromToAction<A, B>
    {
        public A from; public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
    public static EventVoid onGUIApplicationLauncherUnreadifying_ = new EventVoid("onGUIApplicationLauncherUnreadifying");
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>("onLevelWasLoaded");
    public static EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>("onLevelWasLoadedGUIReady");
    public static EventVoid onFlightReady = new EventVoid("onFlightReady");
    public static EventVoid OnGameDatabaseLoaded = new EventVoid("OnGameDatabaseLoaded");
    public static EventVoid OnGameSettingsApplied = new EventVoid("OnGameSettingsApplied");
}
