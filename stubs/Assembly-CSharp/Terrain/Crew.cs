// Stand-in for the game's crew portraits (Kerbal with its avatar and seat cameras, ProtoCrewMember,
// KerbalPortraitGallery) as 058 crew-pause reaches them. A Kerbal starts in the DEAD state, whose
// overlay shows static, until the stock start-up delay clears it; each portrait render (the
// avatar in the render cycle, the seat camera each frame) switches the UI canvases'
// willRenderCanvases off around the camera render and restores it afterwards.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public string name;
    public RosterStatus rosterStatus = RosterStatus.Assigned;
    public ProtoCrewMember(string name) { this.name = name; }
}

public static partial class GameEvents
{
    public static EventData<HostedFromToAction<ProtoCrewMember, Part>> onCrewTransferred =
        new EventData<HostedFromToAction<ProtoCrewMember, Part>>("onCrewTransferred");
}

public partial class Kerbal : MonoBehaviour
{
    public enum States { ALIVE, DEAD, BAILED_OUT, NO_SIGNAL }
    /// <summary>Frames after start before the stock start-up overlay is cleared.</summary>
    public const int StartupFrames = 60;
    private States state;
    public ProtoCrewMember protoCrewMember;
    public Camera avatarCamera, seatCamera;
    public bool staticOverlay;
    private int startFrame;
    protected FieldInfo canvasWillRenderCanvasesFieldInfo =
        typeof(Canvas).GetField("willRenderCanvases", BindingFlags.NonPublic | BindingFlags.Static);

    public States CurrentState => state;

    private void Awake()
    {
        state = States.DEAD;
        startFrame = Time.frameCount;
        CameraOverlayUpdate();
    }

    private void LateUpdate()
    {
        if (state == States.DEAD && protoCrewMember != null && protoCrewMember.rosterStatus != ProtoCrewMember.RosterStatus.Dead
            && Time.frameCount - startFrame >= StartupFrames) {
            state = States.ALIVE;
            CameraOverlayUpdate();
        }
        if (seatCamera != null) kerbalSeatCamUpdate();
    }

    protected void CameraOverlayUpdate() { staticOverlay = state == States.DEAD || state == States.NO_SIGNAL; }

    protected void kerbalAvatarUpdate()
    {
        if (avatarCamera == null) return;
        object willRender = canvasWillRenderCanvasesFieldInfo.GetValue(null);
        canvasWillRenderCanvasesFieldInfo.SetValue(null, null);
        try {
            avatarCamera.Render();
            canvasWillRenderCanvasesFieldInfo.SetValue(null, willRender);
        } catch (Exception) {
            canvasWillRenderCanvasesFieldInfo.SetValue(null, willRender);
            throw;
        }
    }

    protected void kerbalSeatCamUpdate()
    {
        object willRender = canvasWillRenderCanvasesFieldInfo.GetValue(null);
        canvasWillRenderCanvasesFieldInfo.SetValue(null, null);
        try {
            seatCamera.RenderDontRestore();
            canvasWillRenderCanvasesFieldInfo.SetValue(null, willRender);
        } catch (Exception) {
            canvasWillRenderCanvasesFieldInfo.SetValue(null, willRender);
            throw;
        }
    }
}

namespace KSP.UI.Screens.Flight
{
    /// <summary>The flight portrait gallery: stock rebuilds every portrait on any crew transfer.</summary>
    public partial class KerbalPortraitGallery : MonoBehaviour
    {
        public List<Kerbal> portraits = new List<Kerbal>();
        public int rebuilds, refreshes;

        private void Awake() { GameEvents.onCrewTransferred.Add(onCrewTransferred); }
        private void OnDestroy() { GameEvents.onCrewTransferred.Remove(onCrewTransferred); }

        private void onCrewTransferred(GameEvents.HostedFromToAction<ProtoCrewMember, Part> data)
        {
            foreach (Kerbal portrait in portraits) Destroy(portrait.gameObject);
            portraits.Clear();
            rebuilds++;
            StartRefresh(FlightGlobals.ActiveVessel);
        }

        protected void StartRefresh(Vessel vessel)
        {
            refreshes++;
            if (vessel == null) return;
            foreach (Part part in vessel.parts)
                foreach (Kerbal kerbal in part.GetComponentsInChildren<Kerbal>())
                    if (!portraits.Contains(kerbal)) portraits.Add(kerbal);
        }
    }
}
