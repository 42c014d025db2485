// Stand-in for the Kerbal Engineer Redux mod (assembly KerbalEngineer): sections subscribe to the
// display size event when made and never leave it; the flight core reloads the section library
// (defaults, then the saved sections) at each flight start; the flight display subscribes too and
// draws the sections' readouts; settings are XML files read and written by SettingHandler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using KerbalEngineer.Flight.Readouts;
using KerbalEngineer.Flight.Sections;
using KerbalEngineer.Settings;
using KerbalEngineer.Unity.Flight;
using UnityEngine;

namespace KerbalEngineer
{
    public static class GuiDisplaySize
    {
        public static event Action OnSizeChanged;
        public static float Offset { get; private set; } = 1f;
    }
}

namespace KerbalEngineer.Unity.Flight
{
    public interface ISectionModule
    {
        string Name { get; }
    }
}

namespace KerbalEngineer.Flight.Sections
{
    public class SectionModule : ISectionModule
    {
        [XmlIgnore] public List<ReadoutModule> Readouts;
        [XmlIgnore] public float Width = 230f;

        public SectionModule() { GuiDisplaySize.OnSizeChanged += OnSizeChanged; }

        public string Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public List<string> ReadoutNames { get; set; } = new List<string>();

        public void OnSizeChanged() { Width = 230f * GuiDisplaySize.Offset; }

        public void Draw()
        {
            if (Readouts == null) Readouts = ReadoutNames.Select(ReadoutLibrary.Create).Where(r => r != null).ToList();
            foreach (ReadoutModule readout in Readouts) readout.Draw(this);
        }
    }

    public static class SectionLibrary
    {
        private static SettingHandler handler;
        public static List<SectionModule> StockSections { get; private set; } = new List<SectionModule>();
        public static List<SectionModule> CustomSections { get; private set; } = new List<SectionModule>();

        public static void Load()
        {
            StockSections = new List<SectionModule> {
                new SectionModule { Name = "ORBITAL" },
                new SectionModule { Name = "SURFACE" },
                new SectionModule { Name = "BODY", ReadoutNames = { "BodyGravity" } },
            };
            CustomSections = new List<SectionModule>();
            handler = SettingHandler.Load("SectionLibrary.xml", new[] { typeof(List<SectionModule>) });
            StockSections = handler.Get("StockSections", StockSections);
            CustomSections = handler.Get("CustomSections", CustomSections);
        }

        public static void Save()
        {
            if (handler == null) return;
            handler.Set("StockSections", StockSections);
            handler.Set("CustomSections", CustomSections);
            handler.Save();
        }
    }
}

namespace KerbalEngineer.Flight
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FlightEngineerCore : MonoBehaviour
    {
        private void Start()
        {
            SectionLibrary.Load();
            gameObject.AddComponent<DisplayStack>();
        }

        private void OnDestroy() { SectionLibrary.Save(); }
    }

    public class DisplayStack : MonoBehaviour
    {
        private SettingHandler settings;
        public bool IsOpen = true;
        public float Width = 230f;

        private void Awake()
        {
            GuiDisplaySize.OnSizeChanged += OnSizeChanged;
            settings = SettingHandler.Load("DisplayStack.xml", new Type[0]);
            IsOpen = settings.Get("IsOpen", IsOpen);
        }

        private void OnSizeChanged() { Width = 230f * GuiDisplaySize.Offset; }

        private void OnGUI()
        {
            if (!IsOpen) return;
            foreach (SectionModule section in SectionLibrary.StockSections.Concat(SectionLibrary.CustomSections))
                if (section.IsVisible) section.Draw();
        }

        private void OnDestroy()
        {
            settings.Set("IsOpen", IsOpen);
            settings.Save();
        }
    }
}

namespace KerbalEngineer.TrackingStation
{
    public class DisplayStackTS : MonoBehaviour
    {
        private void Awake() { GuiDisplaySize.OnSizeChanged += OnSizeChanged; }
        private void OnSizeChanged() { }
    }
}

namespace KerbalEngineer.Flight.Readouts
{
    public abstract class ReadoutModule
    {
        public string Name;
        public string Value = "";
        public abstract void Draw(ISectionModule section);
    }

    public static class ReadoutLibrary
    {
        /// <summary>
        /// In this stub every name except "BodyGravity" gives null, so a section lists only that
        /// readout, while Kerbal Engineer Redux itself offers many readouts.
        /// </summary>
        public static ReadoutModule Create(string name) => name == "BodyGravity" ? new Body.BodyGravity() : null;
    }
}

namespace KerbalEngineer.Flight.Readouts.Body
{
    public class BodyGravity : ReadoutModule
    {
        public BodyGravity() { Name = "Surface Gravity"; }

        /// <summary>Surface gravity of the main body, for the active vessel.</summary>
        public override void Draw(ISectionModule section)
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            Value = (body.gravParameter / (body.Radius * body.Radius)).ToString("F2") + "m/s² at " + FlightGlobals.ActiveVessel.vesselName;
        }
    }
}

namespace KerbalEngineer.Settings
{
    public class SettingItem
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class SettingHandler
    {
        private string fileName;
        private Type[] extraTypes = new Type[0];
        public List<SettingItem> Items { get; set; } = new List<SettingItem>();

        public static string SettingsDirectory =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(SettingHandler).Assembly.Location), "..", "Settings"));

        public static SettingHandler Load(string fileName, Type[] extraTypes)
        {
            string path = Path.Combine(SettingsDirectory, fileName);
            SettingHandler handler = File.Exists(path) ? Deserialise(path, extraTypes) : new SettingHandler();
            handler.fileName = fileName;
            handler.extraTypes = extraTypes;
            return handler;
        }

        public static SettingHandler Deserialise(string path, Type[] extraTypes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                return (SettingHandler)new XmlSerializer(typeof(SettingHandler), extraTypes).Deserialize(stream);
        }

        public void Serialise(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                new XmlSerializer(typeof(SettingHandler), extraTypes).Serialize(stream, this);
        }

        public void Save() => Serialise(Path.Combine(SettingsDirectory, fileName));

        public T Get<T>(string name, T defaultValue) =>
            Items.Find(item => item.Name == name)?.Value is T value ? value : defaultValue;

        public void Set(string name, object value)
        {
            SettingItem item = Items.Find(i => i.Name == name);
            if (item == null) Items.Add(item = new SettingItem { Name = name });
            item.Value = value;
        }
    }
}
