/*
 * Draws a settings window, opened from a toolbar button, where each optimisation listed in a fixed
 * table can be turned on or off before KSP restarts. Awake loads or builds every texture once and
 * subscribes to launcher and scene events. Open reads the saved settings into an editable draft
 * and takes a snapshot of which mods are installed and supported. OnGUI then draws three parts
 * each frame: a sidebar of sections, the options of the chosen section, and the details of the
 * chosen option. Toggles only change the draft; Save writes it back and clears the dirty flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ApplicationLauncher = KSP.UI.Screens.ApplicationLauncher;
using ApplicationLauncherButton = KSP.UI.Screens.ApplicationLauncherButton;

namespace Quamevik.Menu
{
	/// <summary>
	/// Runs once, at game start. DontDestroyOnLoad in Awake keeps this single instance alive
	/// through every later scene change.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class OptionsWindow : MonoBehaviour
	{
		/// <summary>
		/// Id of the input lock set while the pointer is over the window. The same string is passed
		/// when setting and when removing the lock.
		/// </summary>
		private const string Lock = "StockOverEngineering.Options";
		private const string SidebarName = "Kerbal Overengineering";
		/// <summary>
		/// Width of every vertical scroll rail. It also sets the scroll styles' fixedWidth and is
		/// the width a stock scrollbar texture must have to be used.
		/// </summary>
		private const int ScrollWidth = 16;
		// Horizontal inset of the detail column's wells.
		private const float DetailInset = 9f;
		private const float DescriptionTopInset = 13f;
		/// <summary>
		/// Number of icons per row in the OptionIcons atlas. DrawGlyph splits an icon index into
		/// column and row with it.
		/// </summary>
		private const int AtlasColumns = 4;
		private const int BugIcon = 11;

		/// <summary>
		/// Enum order is not the sidebar order; DrawSections sets that by its own call sequence.
		/// </summary>
		private enum Section { Stock, Community, Far, Firefly, Parallax, Waterfall, CloudPack, Bugfixes, FreeIva, CameraTools, PlanetShine }
		/// <summary>
		/// One row of the options table. Icon is a cell index in the atlas, and Key is the entry in
		/// the draft dictionary that the toggle edits.
		/// </summary>
		private struct Option
		{
			internal readonly Section Group;
			internal readonly int Icon;
			internal readonly string Key;
			internal readonly string Name;
			internal readonly string Detail;

			internal Option(Section group, int icon, string key, string name, string detail)
			{
				Group = group;
				Icon = icon;
				Key = key;
				Name = name;
				Detail = detail;
			}
		}

		/// <summary>
		/// Scroll area whose built-in bars are hidden, with a separate 16-pixel rail drawn to its
		/// right. Begin and End must enclose the content drawn into it.
		/// </summary>
		private struct ListRegion
		{
			private readonly Rect viewport;
			private readonly Rect rail;

			/// <summary>
			/// The rail takes ScrollWidth plus a 1-pixel gap from the bounds. For a width of 200,
			/// the viewport is 183 wide and the rail starts 184 pixels in.
			/// </summary>
			internal ListRegion(Rect bounds)
			{
				float width = bounds.width - ScrollWidth - 1f;
				viewport = new Rect(bounds.x, bounds.y, width, bounds.height);
				rail = new Rect(bounds.x + width + 1f, bounds.y, ScrollWidth, bounds.height);
			}

			/// <summary>
			/// The content height is at least the viewport height, so a short list never gets a
			/// range that is smaller than the view. The return value is the usable row width.
			/// </summary>
			internal float Begin(ref Vector2 scroll, float content)
			{
				scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0f, 0f,
					viewport.width, Math.Max(content, viewport.height)), false, false,
					GUIStyle.none, GUIStyle.none);
				return viewport.width;
			}

			/// <summary>
			/// The rail is drawn after the view is closed. Its new offset lands in scroll and is
			/// applied when Begin runs next frame.
			/// </summary>
			internal void End(ref Vector2 scroll, float content)
			{
				GUI.EndScrollView();
				scroll.y = GUI.VerticalScrollbar(rail, scroll.y, viewport.height, 0f,
					Math.Max(content, viewport.height));
			}
		}

		/// <summary>
		/// Options appear in the order of this array, filtered by section. save-load therefore
		/// lists last among the Stock rows, although it sits among the FAR and Firefly entries
		/// here.
		/// </summary>
		private static readonly Option[] Options =
		{
			new Option(Section.Stock, 0, "physics", "Physics & Aerodynamics", "Optimizes forces, drag, lift and heat calculations during flight."),
			new Option(Section.Stock, 1, "parts", "Parts & Resources", "Speeds up part and module lookups, resource mass updates and fuel routing."),
			new Option(Section.Stock, 2, "rendering", "Rendering & Effects", "Reduces repeated rendering work for lights, shadows, shader constants and particles."),
			new Option(Section.Stock, 3, "loading", "Loading & Memory", "Speeds up stock asset loading and releases unused resources during scene changes."),
			new Option(Section.Stock, 4, "terrain", "Terrain & Maps", "Optimizes terrain generation and material blending and reuses map data."),
			new Option(Section.Stock, 5, "portraits", "Fast Portraits", "Unlocks the crew portrait frame rate and shortens the transition from static to the live portrait."),
			new Option(Section.Community, 6, "community-loading", "DLC Loading", "Prepares an early cache for expansion bundles that the KSPCF loader can reuse."),
			new Option(Section.Community, 7, "community-textures", "Texture Memory", "Reduces dedicated GPU memory for reviewed textures loaded by KSPCF. Supported on Windows x64 with Direct3D 11."),
			new Option(Section.Far, 0, "far-aerodynamics", "Flight Aerodynamics", "Speeds up vector calculations in FAR's aerodynamic forces."),
			new Option(Section.Far, 8, "far-geometry", "Geometry & Voxels", "Reduces the memory used by the FAR voxel pool. The optimized FAR build also speeds up geometry calculations."),
			new Option(Section.Far, 9, "far-integration", "KSP Physics Integration", "Speeds up drag cube updates when FAR is active."),
			new Option(Section.Far, 7, "far-textures", "Texture Memory", "Reduces dedicated GPU memory on supported FAR and KSPCF installations."),
			new Option(Section.Stock, 10, "save-load", "Save & Load", "Reduces temporary allocations when loading standard KSP saves. Uses the stock save format."),
			new Option(Section.Firefly, 2, "firefly-effects", "Atmospheric Effects", "Releases resources when Firefly windows close. With Direct3D 11 and Rendering & Effects enabled, also skips redundant draws in Firefly's depth camera."),
			new Option(Section.Parallax, 7, "parallax-memory", "Texture & Scatter Memory", "Keeps distant planet views ready, preserves full detail near the surface and releases unused textures and scatter resources."),
				new Option(Section.Waterfall, 2, "waterfall-effects", "Exhaust Effects", "Batches shader updates for exhaust plumes and releases their materials after a flight is unloaded."),
				new Option(Section.PlanetShine, 2, "planetshine-lighting", "Replace PlanetShine", "Combines PlanetShine's reflected lights into one. Keeps its planet colors and atmospheric ambient lighting."),
				new Option(Section.Bugfixes, 11, "eve-wet-trees", "Wet Trees", "Corrects the wet-surface shader in EVE to prevent distant trees from appearing white or overly shiny."),
				new Option(Section.Bugfixes, 11, "scatterer-horizon-seam", "Horizon Seam", "Corrects the Scatterer shader that can draw a dashed line below the horizon."),
				new Option(Section.Bugfixes, 11, "deferred-ssr-cleanup", "Deferred SSR Cleanup", "Releases reflection resources when Deferred removes a camera or its reflection component."),
				new Option(Section.FreeIva, 5, "freeiva-renderer-visits", "Interior Renderers", "Reuses a renderer list when entering or leaving an interior module."),
				new Option(Section.FreeIva, 5, "freeiva-hatch-refresh", "Hatch Connections", "Combines repeated refreshes for the same hatch in the same frame."),
				new Option(Section.CameraTools, 11, "cameratools-toolbar-lifetime", "Toolbar Lifetime", "Relinks the toolbar button to the current camera controller after a scene change."),
				new Option(Section.CloudPack, 7, "eve-mapped-dds", "EVE Texture Loading", "Avoids duplicate managed buffers when uploading large DDS textures."),
				new Option(Section.CloudPack, 7, "eve-render-texture-backing", "EVE Cloud Texture Memory", "Keeps selected cloud textures on the GPU and restores their readable copy when the game needs it."),
				new Option(Section.CloudPack, 2, "eve-curve-bake", "Volumetric Curve Baking", "Reuses identical interpolated values within each column when baking cloud curves."),
				new Option(Section.CloudPack, 2, "eve-alpha-names", "EVE Mask Property Names", "Reuses shader property and keyword names for frequently used cloud alpha masks."),
				new Option(Section.CloudPack, 7, "eve-target-lifetime", "Cloud Render Cleanup", "Disposes the cloud renderer's released textures, materials and command buffers."),
				new Option(Section.CloudPack, 2, "scatterer-motion-matrices", "Scatterer Motion Vectors", "Speeds up the matrix comparisons that decide whether craft renderers moved.")
			};
		/// <summary>
		/// These three checks run on every call, which means during every GUI pass. The other
		/// availability flags are captured only when Open runs.
		/// </summary>
		private static bool CloudPackAvailable => StartupOptions.AssemblyInstalled("EVEManager");
		private static bool FreeIvaAvailable => StartupOptions.AssemblyInstalled("FreeIva");
		private static bool CameraToolsAvailable => StartupOptions.AssemblyInstalled("CameraTools");

		private static readonly Color Outline = new Color32(0x7B, 0x8B, 0x9E, 255);
		private static readonly Color FrameGlass = new Color32(0x32, 0x35, 0x3C, 191);
		private static readonly Color Inset = new Color32(0x5C, 0x62, 0x6E, 100);
		private static readonly Color Accent = new Color32(0xCD, 0xE5, 0x71, 255);
		private static readonly Color Light = new Color32(0xEC, 0xEE, 0xF6, 255);
		private static readonly Color Muted = new Color32(0xB8, 0xC4, 0xCD, 255);
		/// <summary>
		/// Index into Options of the selected row, or -1 when no row is selected. SelectSection
		/// resets it, and DrawDetails shows a placeholder while it is -1.
		/// </summary>
		private int selected = -1;

		private ApplicationLauncherButton button;
		private Texture2D icon, optionIcons, artwork, optionTileGray, optionTileGreen;
		private Texture2D grayTile, greenTile;
		private Texture2D steel, headingMetal, inactiveGrip, selectionGrip, hoverGrip, closeMetal, sidebar;
		private Texture2D soeglass, wellGlass;
		private Texture2D scrollTrack, scrollThumb;
		/// <summary>
		/// Editable copy of the stored settings, keyed by Option.Key. Open reloads it, which drops
		/// any changes that were not saved.
		/// </summary>
		private Dictionary<string, bool> draft;
		private Rect area;
		private GUIStyle heading, label, selectedLabel, caption, paragraph, artworkCaption, action;
		private GUIStyle metalStyle, headingPlateStyle, frameStyle, wellStyle, sidebarStyle;
		private GUISkin menuSkin;
		private Vector2 sectionScroll, optionScroll, detailScroll;
		private string status = "";
		private bool visible, communityAvailable, farAvailable, farPhysicsSupported, farIntegrationSupported, farTexturesSupported, farVoxelPoolSupported, dirty, locked, fireflyAvailable, fireflyPortAvailable, parallaxAvailable, parallaxMemorySupported, waterfallAvailable, waterfallPortAvailable, planetShineAvailable, planetShineSupported;
		private Section section = Section.Stock;

		/// <summary>
		/// Creates every texture before the button exists. If any file cannot be read, the
		/// component removes itself and no button is ever added.
		/// </summary>
		private void Awake()
		{
			DontDestroyOnLoad(gameObject);

			try
			{
				// Destroying the component in the catch below leads to OnDestroy, which releases
				// whichever of these textures were already created.
				icon = ReadTexture("RALNOTRA.png");
				optionIcons = ReadTexture("OptionIcons.png");
				optionTileGray = ReadTexture("OptionTileGray.png");
				optionTileGreen = ReadTexture("OptionTileGreen.png");
						steel = ReadTexture("OptionRow.png");
						headingMetal = ReadTexture("TitlePlate.png");
						inactiveGrip = MakeGrip(new Color32(0xA9, 0xA9, 0xA9, 255), new Color32(0x68, 0x68, 0x68, 255));
						selectionGrip = MakeGrip(new Color32(0x81, 0xA8, 0x33, 255), new Color32(0x43, 0x63, 0x0D, 255));
						hoverGrip = MakeGrip(new Color32(0xA9, 0xD7, 0x41, 255), new Color32(0x62, 0x8F, 0x0F, 255));
						closeMetal = ReadTexture("Close.png");
				sidebar = ReadTexture("Sidebar.png");
				soeglass = MakeGlass(FrameGlass, new Color32(31, 34, 38, 191), 9);
				wellGlass = MakeGlass(Inset, Inset, 4);
				scrollTrack = ReadTexture("ScrollbarTrack.png");
				scrollThumb = ReadTexture("ScrollbarThumb.png");
				artwork = ReadTexture("MenuArtwork.png", true);
			}
			catch (Exception error)
			{
				Debug.LogError("[QUAMEVIK Settings] " + error);
				Destroy(this);
				return;
			}

			// The Ready event covers later launcher rebuilds. The direct call covers a launcher
			// that was already up before this ran.
			GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
			GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
			GameEvents.onGameSceneLoadRequested.Add(SceneChanging);
			if (ApplicationLauncher.Ready) AddButton();
		}

		/// <summary>
		/// Reads a PNG from the data directory. The 2×2 size is replaced by the decoded size, and
		/// passing true to LoadImage drops the CPU-side copy after upload.
		/// </summary>
		private static Texture2D ReadTexture(string filename, bool mipmaps = false)
		{
			string path = Path.Combine(StartupOptions.DataDirectory, filename);
			byte[] bytes = File.ReadAllBytes(path);
			Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
			// A decode failure frees the empty texture and throws, so Awake's catch handles it.
			if (!texture.LoadImage(bytes, true))
			{
				Destroy(texture);
				throw new InvalidDataException("Could not decode " + filename);
			}
			texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
			texture.wrapMode = TextureWrapMode.Clamp;
			return texture;
		}

		// Vertical gradient grip with rounded corners; the two left columns are
		// lightened and the two right columns shaded.
		private static Texture2D MakeGrip(Color upper, Color lower)
		{
			// In the 9-column grip, columns 0–1 are lightened and columns 7–8 are shaded.
			const int width = 9, height = 40, radius = 4;
			Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false);
			Color[] pixels = new Color[width * height];
			for (int y = 0; y < height; y++)
			{
				float t = y / (float) (height - 1);
				// Row 0 of SetPixels is the bottom row. SmoothStep clamps its input, so rows with
				// t ≤ 0.25 get the lower colour and rows with t ≥ about 0.6 get the upper colour,
				// with a smooth blend between.
				Color color = Color.Lerp(lower, upper, Mathf.SmoothStep(0f, 1f, (t - 0.25f) * 2.9f));
				for (int x = 0; x < width; x++)
				{
					Color pixel = x < 2 ? Color.Lerp(color, Light, 0.27f)
						: (x > 6 ? Color.Lerp(color, Color.black, 0.5f) : color);
					// The alpha fades at the four rounded corners; pixels outside the rounded
					// shape become fully transparent.
					pixel.a *= CornerCoverage(x, y, width, height, radius);
					pixels[y * width + x] = pixel;
				}
			}
			return FinishTexture(result, pixels);
		}

		/// <summary>
		/// A square 24-pixel panel with rounded corners, meant for nine-slice drawing. A thin rim
		/// colour blends into the face colour.
		/// </summary>
		private static Texture2D MakeGlass(Color face, Color rim, int radius)
		{
			const int size = 24;
			Texture2D result = new Texture2D(size, size, TextureFormat.RGBA32, false);
			Color[] pixels = new Color[size * size];
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
				{
					float distance = RoundedDistance(x, y, size, size, radius);
					// At the outermost edge, a distance of -0.5 gives a weight of 0, which is pure
					// rim. From a distance of -1.6 inward the pixel is pure face, so the rim is
					// about one pixel wide.
					Color pixel = Color.Lerp(rim, face, Mathf.Clamp01(-distance - 0.6f));
					// The same half-pixel coverage rule as CornerCoverage anti-aliases the
					// outline.
					pixel.a *= Mathf.Clamp01(0.5f - distance);
					pixels[y * size + x] = pixel;
				}
			return FinishTexture(result, pixels);
		}

		private static Texture2D FinishTexture(Texture2D texture, Color[] pixels)
		{
			texture.SetPixels(pixels);
			// Mipmaps are not regenerated, and the texture is made non-readable, which frees its
			// CPU copy.
			texture.Apply(false, true);
			texture.wrapMode = TextureWrapMode.Clamp;
			return texture;
		}

		private static float CornerCoverage(int x, int y, int width, int height, int radius)
		{
			return Mathf.Clamp01(0.5f - RoundedDistance(x, y, width, height, radius));
		}

		/// <summary>
		/// Signed distance from a pixel centre to a rounded rectangle, negative inside. For 24×24
		/// with radius 9: the centre pixel (11,11) gives -11.5, edge pixel (0,12) gives -0.5 (full
		/// alpha), and corner pixel (0,0) gives about 3.0 (transparent).
		/// </summary>
		private static float RoundedDistance(int x, int y, int width, int height, int radius)
		{
			float outsideX = Mathf.Abs(x + 0.5f - width * 0.5f) - (width * 0.5f - radius);
			float outsideY = Mathf.Abs(y + 0.5f - height * 0.5f) - (height * 0.5f - radius);
			Vector2 outside = new Vector2(Mathf.Max(outsideX, 0f), Mathf.Max(outsideY, 0f));
			return outside.magnitude + Mathf.Min(Mathf.Max(outsideX, outsideY), 0f) - radius;
		}

		/// <summary>
		/// Open and Close are the launcher's on and off callbacks. The button appears in the Space
		/// Center, flight, map, both editors and the Tracking Station.
		/// </summary>
		private void AddButton()
		{
			// Guards against a second button when both the Ready event and the direct call in
			// Awake fire.
			if (button != null || ApplicationLauncher.Instance == null) return;

			button = ApplicationLauncher.Instance.AddModApplication(Open, Close, null, null, null, null,
				ApplicationLauncher.AppScenes.SPACECENTER | ApplicationLauncher.AppScenes.FLIGHT |
				ApplicationLauncher.AppScenes.MAPVIEW | ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH |
				ApplicationLauncher.AppScenes.TRACKSTATION, icon);
		}

		/// <summary>
		/// Each opening starts from the saved settings and resets the section, selection and scroll
		/// positions.
		/// </summary>
		private void Open()
		{
			draft = StartupOptions.Read();
			dirty = false;
			status = "";
			communityAvailable = StartupOptions.CommunityInstalled;
			farAvailable = StartupOptions.FarInstalled;
			fireflyAvailable = StartupOptions.FireflyInstalled;
			// Each support flag is combined with its install flag, so a missing mod always counts
			// as unsupported.
			fireflyPortAvailable = fireflyAvailable && StartupOptions.FireflyPortInstalled;
			parallaxAvailable = StartupOptions.ParallaxInstalled;
			parallaxMemorySupported = parallaxAvailable && ParallaxStartup.Available;
			waterfallAvailable = StartupOptions.WaterfallInstalled;
			waterfallPortAvailable = waterfallAvailable && StartupOptions.WaterfallPortInstalled;
			planetShineAvailable = StartupOptions.PlanetShineInstalled;
			planetShineSupported = planetShineAvailable && PlanetShineLighting.Supported;
			farPhysicsSupported = farAvailable && StartupOptions.FarPhysicsSupported;
			farVoxelPoolSupported = farAvailable && StartupOptions.FarVoxelPoolSupported;
			farIntegrationSupported = farAvailable && StartupOptions.FarIntegrationSupported;
			farTexturesSupported = farAvailable && StartupOptions.FarTexturesSupported;
			SelectSection(Section.Stock);
			sectionScroll = Vector2.zero;
			// The window is at most 920×570 and keeps a 14-pixel margin on each side. On a
			// 1280×720 screen it is 920×570 at (180, 75).
			float width = Math.Min(920, Screen.width - 28);
			float height = Math.Min(570, Screen.height - 28);
			area = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
			visible = true;
		}

		/// <summary>
		/// Hiding also drops the input lock; otherwise clicks would stay blocked after the window
		/// has gone.
		/// </summary>
		private void Close()
		{
			visible = false;
			ReleaseLock();
		}

		/// <summary>
		/// Turns the launcher toggle back off to match the hidden window. The false argument keeps
		/// the toggle from calling Close a second time.
		/// </summary>
		private void SceneChanging(GameScenes scene)
		{
			Close();
			if (button != null) button.SetFalse(false);
		}

		/// <summary>
		/// The field is cleared before removal, so a later Ready event can add a new button.
		/// </summary>
		private void RemoveButton()
		{
			Close();
			ApplicationLauncherButton removed = button;
			button = null;
			if (removed != null && ApplicationLauncher.Instance != null)
				ApplicationLauncher.Instance.RemoveModApplication(removed);
		}

		/// <summary>
		/// Unsubscribes first so that no event handler can reach a component that is being
		/// destroyed.
		/// </summary>
		private void OnDestroy()
		{
			GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
			GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
			GameEvents.onGameSceneLoadRequested.Remove(SceneChanging);
			RemoveButton();
			Texture2D[] textures = { icon, optionIcons, artwork, steel, headingMetal, inactiveGrip, selectionGrip,
				hoverGrip, closeMetal, sidebar, soeglass, wellGlass, scrollTrack, scrollThumb, optionTileGray, optionTileGreen };
			// Only the textures this component created are destroyed here. grayTile and greenTile
			// can point to stock textures and are not in the list.
			foreach (Texture2D texture in textures) if (texture != null) Destroy(texture);
			if (menuSkin != null) Destroy(menuSkin);
		}

		private void ReleaseLock()
		{
			if (!locked) return;
			InputLockManager.RemoveControlLock(Lock);
			locked = false;
		}

		/// <summary>
		/// Runs for every GUI event while the window is visible. The custom skin is swapped in only
		/// for this window and restored afterwards.
		/// </summary>
		private void OnGUI()
		{
			if (!visible) return;

			GUISkin unityGui = GUI.skin;
			// The skin is copied once, from KSP's skin when there is one and otherwise from
			// Unity's current skin. Later changes then never touch the shared skin.
			if (menuSkin == null)
			{
				menuSkin = UnityEngine.Object.Instantiate(HighLogic.fetch != null && HighLogic.Skin != null
					? HighLogic.Skin : unityGui);
				// An empty scroll view style removes the background behind every scroll area.
				menuSkin.scrollView = new GUIStyle();
				BindStockUiTextures();
			}
			GUI.skin = menuSkin;

			// The styles are built here instead of in Awake because GUI.skin can only be read
			// inside OnGUI.
			if (heading == null)
			{
				heading = MakeStyle(19, Light, FontStyle.Bold);
				label = MakeStyle(15, Light, FontStyle.Bold);
				selectedLabel = MakeStyle(15, Accent, FontStyle.Bold);
				caption = MakeStyle(13, Muted, FontStyle.Normal);
				artworkCaption = MakeStyle(15, Light, FontStyle.Bold);
				artworkCaption.alignment = TextAnchor.MiddleCenter;
				paragraph = MakeStyle(14, Light, FontStyle.Normal);
				paragraph.wordWrap = true;
				paragraph.alignment = TextAnchor.UpperLeft;
				action = new GUIStyle(GUI.skin.button);
				action.fontSize = 14;
				action.fontStyle = FontStyle.Bold;
				action.alignment = TextAnchor.MiddleCenter;
					metalStyle = SurfaceStyle(steel, new RectOffset(9, 4, 3, 3));
					headingPlateStyle = SurfaceStyle(headingMetal, new RectOffset(9, 27, 12, 12));
					frameStyle = SurfaceStyle(soeglass, new RectOffset(10, 10, 10, 10));
					wellStyle = SurfaceStyle(wellGlass, new RectOffset(5, 5, 5, 5));
					sidebarStyle = SurfaceStyle(sidebar, new RectOffset(10, 82, 54, 10));
			}

			// The lock only blocks game input while the pointer is over the window, so the game
			// stays usable around it.
			bool hover = area.Contains(Event.current.mousePosition);
			if (hover && !locked)
			{
				InputLockManager.SetControlLock(ControlTypes.KSP_WINDOW, Lock);
				locked = true;
			}
			else if (!hover) ReleaseLock();

			// The finally block restores the original skin even if drawing throws, so other GUI
			// code never inherits this skin.
			try { area = GUI.Window(GetInstanceID(), area, Draw, GUIContent.none, GUIStyle.none); }
			finally { GUI.skin = unityGui; }
		}

		private static GUIStyle SurfaceStyle(Texture2D texture, RectOffset border)
		{
			var style = new GUIStyle { border = border };
			style.normal.background = texture;
			return style;
		}

		/// <summary>
		/// Searches every loaded texture for the stock R&amp;D node tiles and stock scrollbar art,
		/// identified by name and exact size. Any that are not found fall back to this mod's own
		/// images.
		/// </summary>
		private void BindStockUiTextures()
		{
			Texture2D fallbackTrack = scrollTrack, fallbackThumb = scrollThumb;
			grayTile = optionTileGray;
			greenTile = optionTileGreen;
			foreach (Texture2D texture in Resources.FindObjectsOfTypeAll<Texture2D>())
			{
				if (texture.width == 70 && texture.height == 70)
				{
					if (texture.name == "R&D_node_bg_gray") grayTile = texture;
					if (texture.name == "R&D_node_bg_green") greenTile = texture;
				}
				// Only textures exactly ScrollWidth wide can serve as the rail or thumb. That
				// keeps stock art at the rail's fixed width.
				if (texture.width != ScrollWidth) continue;
				if (texture.height == 34 && texture.name == "scrollbarVbg")
					fallbackTrack = texture;
				else if (texture.height == 182 && texture.name == "scrollbarVknob")
					fallbackThumb = texture;
			}

			menuSkin.verticalScrollbar = ScrollStyle(menuSkin.verticalScrollbar,
				fallbackTrack, new RectOffset(1, 2, 4, 4));
			menuSkin.verticalScrollbarThumb = ScrollStyle(menuSkin.verticalScrollbarThumb,
				fallbackThumb, new RectOffset(0, 0, 12, 12));
		}

		/// <summary>
		/// Copies a scrollbar style, sets it to the rail width with no margin or padding, and uses
		/// one texture for every state. A fixedHeight of 0 lets the thumb stretch to its computed
		/// length.
		/// </summary>
		private static GUIStyle ScrollStyle(GUIStyle original, Texture2D texture,
			RectOffset border)
		{
			var style = new GUIStyle(original)
			{
				border = border, margin = new RectOffset(0, 0, 0, 0),
				padding = new RectOffset(0, 0, 0, 0), fixedWidth = ScrollWidth,
				fixedHeight = 0f
			};
			style.normal.background = style.hover.background =
				style.active.background = texture;
			return style;
		}

		private static GUIStyle MakeStyle(int size, Color color, FontStyle weight)
		{
			return new GUIStyle(GUI.skin.label)
			{
				normal = { textColor = color },
				fontStyle = weight,
				fontSize = size,
				alignment = TextAnchor.MiddleLeft
			};
		}

		/// <summary>
		/// Draws only during Repaint, tinting Unity's white texture and restoring GUI.color
		/// afterwards.
		/// </summary>
		private static void Fill(Rect rect, Color color)
		{
			if (Event.current.type != EventType.Repaint) return;
			Color saved = GUI.color;
			GUI.color = color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = saved;
		}

		/// <summary>
		/// Lays out the window from its current size. For a 920×570 window the detail column is
		/// 285.2 wide and starts at x 622.8, the footer is at y 508, and each column is 456 tall
		/// from y 45.
		/// </summary>
		private void Draw(int id)
		{
			float width = area.width, bottom = area.height - 12f, foot = bottom - 50f;
			// The detail column takes 31% of the width, held between 170 and 292 pixels. The
			// options column gets what is left after the sidebar, margins and a 10-pixel gap.
			float railWidth = SidebarWidth(), mid = Mathf.Clamp(width * 0.31f, 170f, 292f);
			float left = railWidth + 12f, right = width - mid - 12f, center = right - left - 10f;
			// Column plates, lists and art all share one top and one bottom.
			float columnTop = 45f, columnBottom = foot - 45f - 7f;
			Rect borderArea = new Rect(12f, 12f, width - 12f, bottom - 12f);
			Surface(frameStyle, borderArea);

			DrawSections(new Rect(borderArea.x, borderArea.y, railWidth, borderArea.height));

			// The close button's hit area is 32 pixels, inset 2 pixels inside the 37-pixel plate.
			Rect close = new Rect(width - 45f, 2f, 37f, 37f);
			GUI.DrawTexture(close, closeMetal);
			if (GUI.Button(new Rect(close.x + 2f, close.y + 2f, 32f, 32f),
				new GUIContent("", "Close QUAMEVIK settings"), GUIStyle.none))
			{
				// Most recent contents close first, then the launcher button.
				SceneChanging(HighLogic.LoadedScene);
				// Nothing more is drawn in the pass where the window closes.
				return;
			}

			DrawOptions(new Rect(left, columnTop, center, columnBottom), 37f);
			DrawDetails(new Rect(right, columnTop, mid, columnBottom), 58f);
			float footerRight = right + mid - DetailInset;
			DrawFooter(new Rect(left, foot, footerRight - left, 50f));
			// Only the top 53-pixel strip drags the window. The rightmost 48 pixels, where the
			// close button sits, are left out.
			GUI.DragWindow(new Rect(0f, 0f, width - 48f, 53f));
		}

		// Sidebar name width, snapped to whole pixels and capped at 39% so the
		// option/detail columns keep their layout.
		private float SidebarWidth()
		{
			// For a name 150.3 pixels wide, the sidebar is 151 + 98 = 249 pixels, unless 39% of
			// the window is narrower.
			float nameWidth = label.CalcSize(new GUIContent(SidebarName)).x;
			return Mathf.Min(Mathf.Ceil(nameWidth) + 98f, area.width * 0.39f);
		}

		private void DrawSections(Rect rect)
		{
			Surface(sidebarStyle, rect);
			GUI.Label(new Rect(rect.x + 10f, rect.y + 4f, rect.width - 18f, 26f),
				SidebarName, label);
			const float listTop = 45f;
			var region = new ListRegion(new Rect(rect.x + 3f, rect.y + listTop, rect.width - 6f,
				rect.height - (listTop + 3f)));
			// Stock and Bugfixes are always listed, which is where the base of 2 comes from. Each
			// installed optional mod adds one 40-pixel row; with only FAR installed, the content
			// is 120.
			float content = 40f * (2 +
				(communityAvailable ? 1 : 0) + (farAvailable ? 1 : 0) +
				(fireflyAvailable ? 1 : 0) + (parallaxAvailable ? 1 : 0) +
				(waterfallAvailable ? 1 : 0) + (planetShineAvailable ? 1 : 0) + (CloudPackAvailable ? 1 : 0) +
				(FreeIvaAvailable ? 1 : 0) + (CameraToolsAvailable ? 1 : 0));
			float width = region.Begin(ref sectionScroll, content);
			float y = 0f;
			DrawSection(Section.Stock, "STOCK", width, 40f, ref y);
			DrawSection(Section.Community, "KSPCF", width, 40f, ref y);
			DrawSection(Section.Far, "FAR", width, 40f, ref y);
			DrawSection(Section.Firefly, "FIREFLY", width, 40f, ref y);
			DrawSection(Section.Parallax, "PARALLAX", width, 40f, ref y);
				DrawSection(Section.Waterfall, "WATERFALL", width, 40f, ref y);
				DrawSection(Section.PlanetShine, "PLANETSHINE", width, 40f, ref y);
				DrawSection(Section.CloudPack, "CLOUD PACK", width, 40f, ref y);
				DrawSection(Section.FreeIva, "FREEIVA", width, 40f, ref y);
				DrawSection(Section.CameraTools, "CAMERATOOLS", width, 40f, ref y);
				DrawSection(Section.Bugfixes, "BUGFIXES", width, 40f, ref y);
				region.End(ref sectionScroll, content);
		}

		/// <summary>
		/// Hidden sections take no space, because y only advances for rows that are drawn. This
		/// must stay in step with the row count in DrawSections.
		/// </summary>
		private void DrawSection(Section entry, string title, float width,
			float height, ref float y)
		{
			if (!SectionAvailable(entry)) return;
			bool bugfix = entry == Section.Bugfixes;
			// One pixel is taken from each row's height to leave a gap. Only the Bugfixes row
			// shows a glyph.
			if (ListButton(new Rect(0f, y, width, height - 1f), title, section == entry,
				-1, bugfix ? BugIcon : -1)) SelectSection(entry);
			y += height;
		}

		private bool SectionAvailable(Section entry)
		{
			switch (entry)
			{
				case Section.Community: return communityAvailable;
				case Section.Far: return farAvailable;
				case Section.Firefly: return fireflyAvailable;
				case Section.Parallax: return parallaxAvailable;
				case Section.Waterfall: return waterfallAvailable;
				case Section.PlanetShine: return planetShineAvailable;
				case Section.CloudPack: return CloudPackAvailable;
				case Section.FreeIva: return FreeIvaAvailable;
				case Section.CameraTools: return CameraToolsAvailable;
				default: return true;
			}
		}

		/// <summary>
		/// Requests for a hidden section are ignored. A new section clears the selected option and
		/// scrolls both lists back to the top.
		/// </summary>
		private void SelectSection(Section next)
		{
			if (!SectionAvailable(next)) return;
			section = next;
			selected = -1;
			optionScroll = detailScroll = Vector2.zero;
		}

		/// <summary>
		/// Only rows in the current section can be selected, so selected always points into the
		/// visible list or is -1.
		/// </summary>
		private void SelectOption(int index)
		{
			if (index < 0 || index >= Options.Length || Options[index].Group != section) return;
			selected = index;
			detailScroll = Vector2.zero;
		}

		/// <summary>
		/// Shows the section's name and blurb above a scrolling list of its options. Each row is 46
		/// pixels tall with a 5-pixel gap.
		/// </summary>
		private void DrawOptions(Rect rect, float columnTop)
		{
			Rect titlePlate = new Rect(rect.x, rect.y, rect.width, 82f);
			Rect description = new Rect(titlePlate.x, titlePlate.y + DescriptionTopInset, titlePlate.width, titlePlate.height - DescriptionTopInset);
			Well(description);
			string title, detail;
			switch (section)
			{
				case Section.FreeIva:
					title = "FreeIVA";
					detail = "FreeIVA lets crew move between the interiors of connected parts.";
					break;
				case Section.CameraTools:
					title = "CameraTools";
					detail = "CameraTools adds flight cameras and camera paths.";
					break;
				case Section.CloudPack:
					title = "Cloud Pack";
					detail = "Resource and rendering optimizations for the installed cloud pack.";
					break;
				case Section.Bugfixes:
					title = "Bugfixes";
					detail = "Visual and resource lifetime fixes for installed mods.";
					break;
				case Section.Waterfall:
					title = "Waterfall";
					detail = "Waterfall renders engine exhaust plumes.";
					break;
				case Section.PlanetShine:
					title = "PlanetShine";
					detail = "PlanetShine illuminates spacecraft with light reflected by nearby planets and moons.";
					break;
				case Section.Parallax:
					title = "Parallax Continued";
					detail = "Parallax adds detailed terrain, surface scatter and distant planet rendering.";
					break;
				case Section.Firefly:
					title = "Firefly";
					detail = "Firefly renders plasma and atmospheric entry effects around spacecraft.";
					break;
				case Section.Far:
					title = "Ferram Aerospace Research";
					detail = "Optimizations for FAR aerodynamics, vessel geometry, physics integration and texture memory.";
					break;
				case Section.Community:
					title = "KSP Community Fixes";
					detail = "Community patches for KSP bugs and performance issues, plus small quality-of-life improvements.";
					break;
				default:
					title = "Stock mechanics";
					detail = "Optimizations for the base game's physics, rendering, loading and other stock systems.";
					break;
			}
			// The columnTop argument places the plate in window coordinates, independent of
			// rect.y.
			DrawHeadingPlate(new Rect(titlePlate.x - 1f, columnTop - 3f, titlePlate.width - 4f, 33f), title);
			GUI.Label(new Rect(description.x + 11f, description.y + 8f, description.width - 22f, description.height - 14f), detail, paragraph);

			Rect list = new Rect(rect.x, rect.y + 91f, rect.width, rect.height - 91f);
			DrawListFrame(list, "Options");
			var region = new ListRegion(new Rect(list.x + 6f, list.y + 29f, list.width - 12f, list.height - 35f));
			float content = 0f;
			// The height comes from counting the rows of this section. Stock has seven, which
			// gives 357 pixels.
			foreach (Option entry in Options) if (entry.Group == section) content += 51f;
			float width = region.Begin(ref optionScroll, content);
			float y = 0f;
			// Each row passes its index in the table, so the selection and the tile state refer to
			// Options directly.
			for (int i = 0; i < Options.Length; i++)
				if (Options[i].Group == section)
				{
					if (ListButton(new Rect(0f, y, width, 46f), Options[i].Name, selected == i, i))
						SelectOption(i);
					y += 51f;
				}
			region.End(ref optionScroll, content);
		}

		private void DrawHeadingPlate(Rect bounds, string title)
		{
			GUIContent text = new GUIContent(title);
			bounds.width = Math.Min(bounds.width, heading.CalcSize(text).x + 42f);
			Surface(headingPlateStyle, bounds);
			GUI.Label(new Rect(bounds.x + 10f, bounds.y + 1f, bounds.width - 30f, bounds.height - 9f), text, heading);
		}

		/// <summary>
		/// The top part holds a fixed caption, picture and caption. Below it is a scrolling details
		/// area with the option's toggle and description.
		/// </summary>
		private void DrawDetails(Rect rect, float artworkTop)
		{
			// For a 456-pixel column the picture well is 166 high. It starts at y 58 and ends at
			// 220, leaving 100 pixels for the image between the two caption rows.
			float artworkHeight = Mathf.Clamp(rect.height * 0.37f, 72f, 166f);
			float artworkBottom = rect.y + DetailInset + artworkHeight;
			Rect artworkOuter = new Rect(rect.x + DetailInset, artworkTop, rect.width - 18f, artworkBottom - artworkTop);
			Well(artworkOuter);
			// Fixed text rows; the picture is scaled to fit between them.
			float textTop = artworkOuter.y + 24f, bottomText = artworkOuter.yMax - 38f;
			GUI.Label(new Rect(artworkOuter.x, artworkOuter.y + 1f, artworkOuter.width, 24f),
				"Instruction (very important)", artworkCaption);
			Rect art = new Rect(artworkOuter.x + 6f, textTop, artworkOuter.width - 12f, bottomText - textTop);
			GUI.DrawTexture(art, artwork, ScaleMode.ScaleToFit);
			GUI.Label(new Rect(artworkOuter.x, bottomText, artworkOuter.width, 38f),
				"enable -> fast KSP\ndisable -> slow KSP", artworkCaption);

			// Details well fills between artwork and footer.
			float detailsTop = artworkOuter.yMax + 10f;
			// In the same example, the content starts at y 259 and is 234 tall, ending at the
			// column's bottom at 501.
			Rect details = new Rect(artworkOuter.x, detailsTop + 29f, artworkOuter.width, rect.yMax - detailsTop - 37f);
			Well(new Rect(artworkOuter.x, detailsTop + 18f, artworkOuter.width, rect.yMax - detailsTop - 18f));

			// With no option selected, the area shows a hint instead of a toggle.
			if (selected < 0)
			{
				GUI.Label(new Rect(details.x + 8f, detailsTop + 24f, details.width - 16f, 26f), "Option details", heading);
				GUI.Label(new Rect(details.x + 8f, detailsTop + 55f, details.width - 16f, 65f),
					"Select an option to see what it changes.", paragraph);
				return;
			}

			Option entry = Options[selected];
			DrawHeadingPlate(new Rect(details.x - 1f, detailsTop - 6f, details.width - 4f, 33f), entry.Name);

			bool supported = IsSupported(entry);
			string reason = UnsupportedReason(entry);
			string description = entry.Detail;
			if (!supported) description += " " + reason;
			GUIContent text = new GUIContent(description);
			float toggleHeight = 41f;
			// The text is measured at full width first. If toggle, text and padding don't fit, it
			// is measured again 16 pixels narrower, because the scrollbar then takes that room and
			// the text wraps taller.
			float detailsWidth = details.width, textHeight = paragraph.CalcHeight(text, detailsWidth - 16f);
			bool scrolls = toggleHeight + textHeight + 8f > details.height;
			if (scrolls) { detailsWidth -= ScrollWidth; textHeight = paragraph.CalcHeight(text, detailsWidth - 16f); }
			detailScroll = GUI.BeginScrollView(details, detailScroll,
				new Rect(0f, 0f, detailsWidth, toggleHeight + textHeight + 8f), false, scrolls);

			bool wasEnabled = GUI.enabled;
			// An unsupported option shows a greyed toggle labelled Unavailable and is always drawn
			// off, whatever the draft holds; its tooltip gives the reason.
			GUI.enabled = wasEnabled && supported;
			bool value = GUI.Toggle(new Rect(7f, 5f, detailsWidth - 14f, 30f),
				supported && draft[entry.Key], new GUIContent(supported ? "Enabled" : "Unavailable", supported ? "Toggle " + entry.Name : reason));
			GUI.enabled = wasEnabled;
			// The draft is only written for a supported option and only on a real change, so
			// simply viewing an option never marks the settings dirty.
			if (supported && value != draft[entry.Key]) SetOption(entry.Key, value);
			GUI.Label(new Rect(8f, toggleHeight, detailsWidth - 16f, textHeight), text, paragraph);
			GUI.EndScrollView();
		}

		/// <summary>
		/// Changing firefly-effects in either direction clears every key that starts with
		/// "Firefly." in the draft. Any edit marks the draft dirty and clears the old status line.
		/// </summary>
		private void SetOption(string key, bool value)
		{
			draft[key] = value;
			if (key == "firefly-effects")
				foreach (string option in StartupOptions.Keys)
					if (option.StartsWith("Firefly.", StringComparison.Ordinal))
						draft[option] = false;
			dirty = true;
			status = "";
		}

		/// <summary>
		/// Stock and KSPCF options are always supported. The other groups use flags captured when
		/// the window opened, or the patch classes' own reasons.
		/// </summary>
		private bool IsSupported(Option option)
		{
			// For these four groups, support simply means that UnsupportedReason returns null.
			if (option.Group == Section.Bugfixes || option.Group == Section.CloudPack ||
				option.Group == Section.FreeIva || option.Group == Section.CameraTools)
				return UnsupportedReason(option) == null;
			if (option.Group == Section.Waterfall) return waterfallPortAvailable;
			if (option.Group == Section.PlanetShine) return planetShineSupported;
			if (option.Group == Section.Firefly) return fireflyPortAvailable;
			if (option.Group == Section.Parallax) return parallaxMemorySupported;
			if (option.Group != Section.Far) return true;
			// far-geometry is supported if either the physics or the voxel-pool path is available.
			// Any other FAR key, such as far-aerodynamics, depends only on physics support.
			return option.Key == "far-integration" ? farIntegrationSupported :
				option.Key == "far-geometry" ? farPhysicsSupported || farVoxelPoolSupported :
				option.Key == "far-textures" ? farTexturesSupported : farPhysicsSupported;
		}

		/// <summary>
		/// The checks run in order, so key-specific tests for Bugfixes and CloudPack options come
		/// before the general Bugfixes case.
		/// </summary>
		private static string UnsupportedReason(Option option)
		{
			if (option.Group == Section.FreeIva)
				return OptionalInteriorPatches.FreeIvaSupported(option.Key) ? null
					: "The FreeIVA method for this option has changed.";
			if (option.Group == Section.CameraTools)
				return CameraToolsToolbar.Supported ? null
					: "The CameraTools toolbar callbacks have changed.";
			// These reasons come from the patch classes. A null means the patch can be applied.
			if (option.Key == "eve-mapped-dds") return CloudDdsUpload.UnavailableReason;
			if (option.Key == "eve-render-texture-backing") return CloudRenderTextureBacking.UnavailableReason;
			if (option.Key == "scatterer-motion-matrices") return ScattererMotionMatrices.UnavailableReason;
			if (option.Key == "eve-curve-bake") return CloudCurveBake.UnavailableReason;
			if (option.Key == "eve-alpha-names") return CloudAlphaNames.UnavailableReason;
			if (option.Key == "eve-target-lifetime") return CloudTargetLifetime.UnavailableReason;
			if (option.Key == "deferred-ssr-cleanup") return DeferredSsrFix.UnavailableReason;
			if (option.Group == Section.Bugfixes) return VisualBugfixes.UnavailableReason(option.Key);
			if (option.Group == Section.Waterfall) return "Could not bind the Waterfall exhaust hooks. " +
				"See KSP.log.";
			if (option.Group == Section.PlanetShine) return "Could not bind the reflected lights in this PlanetShine installation.";
			if (option.Group == Section.Firefly) return "Requires the QUAMEVIK Firefly integration.";
			if (option.Group == Section.Parallax) return ParallaxStartup.UnavailableReason;
			if (option.Key == "far-textures") return "Requires the QUAMEVIK texture bridge and a compatible KSPCF loader.";
			if (option.Key == "far-integration") return "Requires the QUAMEVIK drag cube integration.";
			// Reached by far-aerodynamics and far-geometry. It also serves as the last fallback
			// for any group not matched above.
			return "Could not bind the FAR aerodynamic calculation. See KSP.log.";
		}

		/// <summary>
		/// The Save button is aligned right. The text to its left stops 22 pixels short of it.
		/// </summary>
		private void DrawFooter(Rect rect)
		{
			Rect save = new Rect(rect.xMax - 98f, rect.y + 8f, 98f, 33f);
			float width = save.x - rect.x - 22f;
			// With no status message, the hint is centred lower at offset 13. Otherwise it moves
			// up to 2 so the status line fits below it.
			GUI.Label(new Rect(rect.x + 11f, rect.y + (status.Length == 0 ? 13 : 2), width, 23f),
				"Save changes, then restart KSP to apply them.", caption);
			if (status.Length != 0)
				GUI.Label(new Rect(rect.x + 11f, rect.y + 23f, width, 22f), status, caption);
			bool wasEnabled = GUI.enabled;
			// Save can only be clicked while the draft has changes that have not been saved.
			GUI.enabled = dirty;
			if (GUI.Button(save, "Save", action)) Save();
			GUI.enabled = wasEnabled;
		}

		private void Save()
		{
			try
			{
				StartupOptions.Save(draft);
				dirty = false;
				status = "Saved.";
			}
			catch (Exception error)
			{
				// On failure the draft stays dirty, so the user can press Save again.
				status = "Could not save settings.";
				Debug.LogError("[QUAMEVIK Settings] " + error);
			}
		}

		/// <summary>
		/// Draws the row's visuals, then an invisible button over the whole row that reports the
		/// click. optionIndex ≥ 0 gives an option row with a state tile; otherwise glyphIndex can
		/// add a plain icon.
		/// </summary>
		private bool ListButton(Rect rect, string text, bool active, int optionIndex, int glyphIndex = -1)
		{
			Metal(rect);
			bool hover = rect.Contains(Event.current.mousePosition);
			// The grip shows three states: grey when not selected, green when selected, and a
			// lighter green when selected and hovered.
			GUI.DrawTexture(new Rect(rect.x, rect.y, 9f, rect.height), active ? (hover ? hoverGrip : selectionGrip) : inactiveGrip);

			float labelX = rect.x + 16f;
			if (optionIndex >= 0)
			{
				Rect tile = new Rect(rect.x + 14f, rect.y + 5f, 36f, 36f);
				Option entry = Options[optionIndex];
				// The tile turns green only when the option is supported and enabled in the draft,
				// matching what the toggle shows.
				bool applied = IsSupported(entry) && draft[entry.Key];
				GUI.DrawTexture(tile, applied ? greenTile : grayTile);
				DrawGlyph(new Rect(tile.x + 3f, tile.y + 3f, 28f, 28f), entry.Icon);
				labelX = tile.xMax + 8f;
			}
			else if (glyphIndex >= 0)
			{
				DrawGlyph(new Rect(rect.x + 15f, rect.y + (rect.height - 22f) / 2f, 22f, 22f), glyphIndex);
				labelX = rect.x + 43f;
			}

			GUI.Label(new Rect(labelX, rect.y, rect.xMax - labelX - 7f, rect.height),
				text, active ? selectedLabel : label);
			// GUIStyle.none makes the button invisible while it still takes clicks for the whole
			// row.
			return GUI.Button(rect, GUIContent.none, GUIStyle.none);
		}

		/// <summary>
		/// The atlas rows are square cells a quarter of the texture width in size. Rows count from
		/// the top, while UV y counts from the bottom.
		/// </summary>
		private void DrawGlyph(Rect bounds, int index)
		{
			const float cellWidth = 0.25f;
			// If the atlas were 512×384, a cell would be 128/384 ≈ 0.333 of the height. Index 5
			// would then be column 1, row 1, starting at UV (0.25, 0.333).
			float cellHeight = optionIcons.width / (float) AtlasColumns / (float) optionIcons.height;
			GUI.DrawTextureWithTexCoords(bounds, optionIcons, new Rect(
				(index % AtlasColumns) * cellWidth, 1f - (index / AtlasColumns + 1) * cellHeight,
				cellWidth, cellHeight));
		}

		private void Metal(Rect rect)
		{
			Surface(metalStyle, rect);
		}

		private void DrawListFrame(Rect rect, string name)
		{
			Well(rect);
			Metal(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, 25f));
			GUI.Label(new Rect(rect.x + 9f, rect.y + 2f, rect.width - 18f, 23f),
				name, caption);
		}

		private void Well(Rect rect)
		{
			Surface(wellStyle, rect);
		}

		/// <summary>
		/// Draws only during Repaint, so layout and input events pass through without drawing.
		/// </summary>
		private static void Surface(GUIStyle style, Rect rect)
		{
			if (Event.current.type == EventType.Repaint)
				style.Draw(rect, GUIContent.none, false, false, false, false);
		}
	}
}
