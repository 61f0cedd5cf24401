/*
 * Draws and drives a pin manager that sits over the open large map. It has a vertical toolbar of
 * five icon buttons, a draggable IMGUI window with five views, and map pointer hooks that place
 * new Wayfinder pins or select existing ones. TickInput and the Before* hooks are called once per
 * input event or frame; DrawMapButton and Draw run in GUI passes, and DrawWindow picks the
 * sections to show from _view. Every edit goes through WayfinderPinManagementService and is
 * followed by ForceMapRefresh or RefreshTrackedOverlays, so the map shows the change. Selection,
 * text buffers, icon search caches and the armed-placement flag live in fields that carry over
 * between frames. Map placement depends on call order: a left-down records the pointer, and the
 * following left-click creates a pin only if placement is armed, the window is visible and the
 * pointer moved no more than 8 pixels.
 */
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Pins;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalneMex.Wayfinder.Management
{
    /// <summary>
    /// One instance holds all of the manager's UI state across frames. The only static state is the
    /// two reflection handles on Minimap, which every instance shares. Hooks that return bool
    /// report with true that the game's own map handling may go ahead, and with false that
    /// Wayfinder consumed the input.
    /// </summary>
    internal sealed class WayfinderPinManagerUI
    {
        private readonly BepInEx.Logging.ManualLogSource _log;
        private readonly CalneMex.Wayfinder.Core.WayfinderConfig _config;
        /// <summary>
        /// Every pin query and edit goes through this service: search, find, create, rename,
        /// favorite, track, recolor, rescale, re-icon, recategorize and delete.
        /// </summary>
        private readonly WayfinderPinManagementService _manager;
        /// <summary>
        /// This is the icon registry for both pickers. It may be null or not yet built; the refresh
        /// methods then clear their cached results, and the preview resolvers return null sprites.
        /// </summary>
        private readonly CalneMex.Wayfinder.Icons.RuntimeIconRegistry _icons;

        /// <summary>
        /// The start position and size come from this default. Draw overwrites width and height on
        /// every pass to match the current view, but keeps x and y, so the spot the player dragged
        /// the window to survives view changes and reopening.
        /// </summary>
        private UnityEngine.Rect _windowRect = new UnityEngine.Rect(80f, 70f, 820f, 720f);
        private UnityEngine.Vector2 _pinScroll;
        private UnityEngine.Vector2 _contentScroll;

        /// <summary>
        /// The Full, Pins and Tracking views share this query. A query that is empty after trimming
        /// also turns off the nearby-only filter in the Pins list.
        /// </summary>
        private string _search = string.Empty;
        private bool _favoritesOnly;
        private bool _portalsOnly;
        /// <summary>
        /// An empty string means nothing is selected. A non-empty id that no longer resolves is
        /// recovered through _selectedCategory and _selectedPosition, both captured by Select.
        /// </summary>
        private string _selectedId = string.Empty;
        private CalneMex.Wayfinder.Pins.WayfinderPinCategory _selectedCategory = CalneMex.Wayfinder.Pins.WayfinderPinCategory.Unknown;
        private UnityEngine.Vector3 _selectedPosition;
        /// <summary>
        /// Every label field in both editors binds to this one buffer. Select refills it, and so do
        /// the "Use ... as Label" buttons, so switching pins discards any unapplied text.
        /// </summary>
        private string _renameBuffer = string.Empty;
        private float _scaleBuffer = 1.0f;
        /// <summary>
        /// DrawIconPickerGrid compares against this exact default text. Picking an icon replaces
        /// the name only while it is still this default or empty.
        /// </summary>
        private string _newPinName = "New Wayfinder Pin";
        private CalneMex.Wayfinder.Pins.WayfinderPinCategory _newPinCategory = CalneMex.Wayfinder.Pins.WayfinderPinCategory.Custom;
        /// <summary>
        /// Delete takes two steps. Delete Pin stores the record id here, and only a YES press while
        /// the ids still match removes the pin. Select clears it, so choosing another pin disarms
        /// the delete.
        /// </summary>
        private string _deleteArmedId = string.Empty;
        private string _typeSearch = string.Empty;
        private string _iconSearch = string.Empty;
        private UnityEngine.Vector2 _typeScroll;
        private UnityEngine.Vector2 _iconScroll;
        private UnityEngine.Vector2 _editIconScroll;
        private string _selectedIconKey = string.Empty;
        private string _selectedIconLabel = "Category default";
        private string _editIconSearch = string.Empty;
        /// <summary>
        /// This cache key, with the two fields below it, covers the existing-pin icon search. Null
        /// never equals the non-null query string in RefreshEditIconSearch, so a null key forces
        /// the next refresh to search again.
        /// </summary>
        private string _cachedEditIconQuery = null;
        private int _cachedEditIconRegistryCount = -1;
        /// <summary>
        /// The value -1 is the reset value. Select writes it back together with a null query, so
        /// the edit icon results are rebuilt for the newly selected pin.
        /// </summary>
        private CalneMex.Wayfinder.Pins.WayfinderPinCategory _cachedEditIconCategory = (CalneMex.Wayfinder.Pins.WayfinderPinCategory)(-1);
        private System.Collections.Generic.List<CalneMex.Wayfinder.Icons.WayfinderIconEntry> _cachedEditIconResults = new System.Collections.Generic.List<CalneMex.Wayfinder.Icons.WayfinderIconEntry>();
        /// <summary>
        /// These three fields play the same role for the new-pin icon picker: query, registry size
        /// and category of the last search. SelectNewPinCategory resets them so a category change
        /// searches again.
        /// </summary>
        private string _cachedIconQuery = null;
        private int _cachedIconRegistryCount = -1;
        private CalneMex.Wayfinder.Pins.WayfinderPinCategory _cachedIconCategory = (CalneMex.Wayfinder.Pins.WayfinderPinCategory)(-1);
        /// <summary>
        /// This index points into WayfinderBossNaming.KnownKeys. DrawBossNamingControls clamps it
        /// on every pass, so it stays valid if the key list shrinks.
        /// </summary>
        private int _bossNameIndex;
        private string _bossNameBuffer = string.Empty;
        /// <summary>
        /// Both editors show the result of the last track or untrack press here. The map
        /// double-click hook also sets it when it selects a pin.
        /// </summary>
        private string _trackingStatus = string.Empty;
        private System.Collections.Generic.List<CalneMex.Wayfinder.Icons.WayfinderIconEntry> _cachedIconResults = new System.Collections.Generic.List<CalneMex.Wayfinder.Icons.WayfinderIconEntry>();
        /// <summary>
        /// While Time.unscaledTime is below this value, TickInput keeps the window visible even
        /// though the large map reports closed. This covers the short gap right after opening from
        /// a map button or a double-click.
        /// </summary>
        private float _openedFromMapGraceUntil;
        /// <summary>
        /// DrawWindow eats mouse events until this time. The click that opened the window therefore
        /// cannot also press a control inside it.
        /// </summary>
        private float _ignoreUiMouseUntil;
        /// <summary>
        /// When true, the next qualifying left-click on the large map creates a pin there.
        /// CancelMapPlacement clears it, and so does every path that hides the window or leaves the
        /// Create view.
        /// </summary>
        private bool _placeOnMapArmed;
        /// <summary>
        /// Debug logging of suppressed input is rate-limited with this time. Each accepted log
        /// pushes it 0.25 s ahead.
        /// </summary>
        private float _nextMapKeyDebugLogTime;
        /// <summary>
        /// BeforeVanillaMapLeftDown records the press state and screen position.
        /// BeforeVanillaMapLeftClick reads them to tell a click from a drag.
        /// </summary>
        private bool _mapPrimaryPointerDown;
        private UnityEngine.Vector2 _mapPrimaryDownScreenPosition;
        /// <summary>
        /// This is the maximum pointer travel, in screen pixels, between press and click that still
        /// counts as a placement click rather than a map pan.
        /// </summary>
        private const float MapPlacementDragThresholdPixels = 8f;
        /// <summary>
        /// DrawMapButton updates this rectangle on each pass, in GUI coordinates with the origin at
        /// top-left. IsPointerOverWayfinderUi tests it only while the valid flag is set, and every
        /// path that hides the toolbar clears that flag.
        /// </summary>
        private UnityEngine.Rect _toolbarHitRect;
        private bool _toolbarHitRectValid;
        /// <summary>
        /// The hovered toolbar button writes its label here during the current pass. The label is
        /// drawn after all five buttons, at the stored y.
        /// </summary>
        private string _toolbarTooltip = string.Empty;
        private float _toolbarTooltipY;
        /// <summary>
        /// EnsureTheme creates these textures the first time a draw method runs. The toolbar icons
        /// are generated in code, except the medallion, which is loaded from an embedded resource
        /// and may be null if loading fails.
        /// </summary>
        private UnityEngine.Texture2D _jwButtonTexture;
        private UnityEngine.Texture2D _createControlTexture;
        private UnityEngine.Texture2D _pinsControlTexture;
        private UnityEngine.Texture2D _visibilityControlTexture;
        private UnityEngine.Texture2D _trackingControlTexture;
        private UnityEngine.Texture2D _panelTexture;
        private UnityEngine.Texture2D _buttonTexture;
        private UnityEngine.Texture2D _buttonHoverTexture;
        private UnityEngine.Texture2D _fieldTexture;
        private UnityEngine.Texture2D _sectionTexture;
        /// <summary>
        /// _windowStyle doubles as the "theme built" flag. EnsureTheme returns early once it is
        /// non-null, so all styles and textures are built exactly once.
        /// </summary>
        private UnityEngine.GUIStyle _windowStyle;
        private UnityEngine.GUIStyle _buttonStyle;
        private UnityEngine.GUIStyle _textFieldStyle;
        private UnityEngine.GUIStyle _labelStyle;
        private UnityEngine.GUIStyle _toggleStyle;
        private UnityEngine.GUIStyle _sectionStyle;
        private UnityEngine.GUIStyle _mapButtonStyle;
        private UnityEngine.GUIStyle _titleStyle;
        private UnityEngine.GUIStyle _subtitleStyle;
        private UnityEngine.GUIStyle _toolbarButtonStyle;
        /// <summary>
        /// This view selects the sections DrawWindow shows, the title, the desired window size, and
        /// which toolbar button gets the bronze outline.
        /// </summary>
        private ManagerView _view = ManagerView.Full;
        /// <summary>
        /// This handle reaches a private Minimap field through HarmonyLib. IsLargeMapOpen reads it,
        /// and a null handle makes the map count as closed.
        /// </summary>
        private static readonly FieldInfo LargeRootField = AccessTools.Field(typeof(Minimap), "m_largeRoot");
        /// <summary>
        /// Every public and non-public instance method of Minimap is captured once.
        /// TryScreenPointToWorld scans this array by name, so it can call whichever
        /// ScreenToWorldPoint overloads exist.
        /// </summary>
        private static readonly MethodInfo[] MinimapMethods = typeof(Minimap).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// These are the five window layouts. Full stacks every section; each of the other four
        /// matches one toolbar button and shows a subset.
        /// </summary>
        private enum ManagerView
        {
            Full,
            Create,
            Pins,
            Visibility,
            Tracking
        }

        /// <summary>
        /// This picks the shape MakeControlGlyphTexture draws. Any value other than the first three
        /// falls to the crosshair branch, which the Tracking button uses.
        /// </summary>
        private enum ControlGlyph
        {
            Create,
            Pins,
            Visibility,
            Tracking
        }

        /// <summary>
        /// Visible is true while the manager window is shown. Only code in this class changes it,
        /// and it also gates input suppression and map placement.
        /// </summary>
        internal bool Visible { get; private set; }

        /// <summary>
        /// The constructor only stores its four dependencies. Textures and styles are made later in
        /// EnsureTheme, because IMGUI skins can only be copied inside a GUI pass.
        /// </summary>
        internal WayfinderPinManagerUI(
            BepInEx.Logging.ManualLogSource log,
            CalneMex.Wayfinder.Core.WayfinderConfig config,
            WayfinderPinManagementService manager,
            CalneMex.Wayfinder.Icons.RuntimeIconRegistry icons)
        {
            _log = log;
            _config = config;
            _manager = manager;
            _icons = icons;
        }

        /// <summary>
        /// This per-frame input step hides the window and resets placement when the plugin is off,
        /// there is no local player, or no minimap exists. Otherwise it toggles the Full view with
        /// the configured key while the large map is open.
        /// </summary>
        internal void TickInput()
        {
            // Every piece of transient state is cleared here, so a stale armed placement or
            // toolbar hit rect cannot survive into a later map session.
            if (!_config.Enabled.Value
                || Player.m_localPlayer == null
                || Minimap.instance == null)
            {
                Visible = false;
                _placeOnMapArmed = false;
                ResetMapPrimaryGesture();
                _toolbarHitRectValid = false;
                return;
            }

            if (!IsLargeMapOpen())
            {
                // The window closes with the map unless it was opened within the grace period. For
                // example, with _openedFromMapGraceUntil at 10.25 and the time at 10.10, Visible
                // stays true for this frame.
                if (!(Visible && Time.unscaledTime < _openedFromMapGraceUntil))
                {
                    Visible = false;
                    _placeOnMapArmed = false;
                    ResetMapPrimaryGesture();
                    _toolbarHitRectValid = false;
                }
                return;
            }

            // The key check is wrapped so that an exception from the config or key state read
            // cannot break the frame; it is swallowed silently.
            try
            {
                if (_config.PinManagerToggleKey.Value.IsDown())
                {
                    // The key closes the window only when the Full view is already showing. From
                    // any other view it switches to Full instead of closing.
                    if (Visible && _view == ManagerView.Full)
                    {
                        Visible = false;
                        CancelMapPlacement();
                    }
                    else
                    {
                        OpenView(ManagerView.Full);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws the five-button toolbar beside the large map and handles clicks on it. It also
        /// records the hit rectangle that later blocks map clicks and scrolling over the toolbar.
        /// </summary>
        internal void DrawMapButton()
        {
            if (!_config.Enabled.Value
                || !_config.ShowPinManagerMapButton.Value
                || !IsLargeMapOpen())
            {
                _toolbarHitRectValid = false;
                return;
            }

            EnsureTheme();

            // With no map panel, buttons stay at 44 px. Otherwise they follow the panel width: a
            // width of 60 gives 42, 80 gives 62 clamped to 46, and 40 gives 22 clamped to 36.
            float buttonSize = 44f;
            UnityEngine.Rect mapPanelRect;
            mapPanelRect = default(UnityEngine.Rect);
            bool hasMapPanel = WayfinderPlugin.Map != null
                && WayfinderPlugin.Map.TryGetPersistentPinPanelGuiRect(out mapPanelRect);
            if (hasMapPanel)
            {
                buttonSize = UnityEngine.Mathf.Clamp(mapPanelRect.width - 18f, 36f, 46f);
            }
            // The stack is five buttons plus four 4 px gaps, which adds 16. At 44 px that is
            // 44*5+16 = 236 px.
            float stackHeight = buttonSize * 5f + 16f;
            // On the panel the stack is centred horizontally. Without a panel it sits 128 px in
            // from the right screen edge, and at least 12 px from the left.
            float x = hasMapPanel
                ? mapPanelRect.x + (mapPanelRect.width - buttonSize) * 0.5f
                : UnityEngine.Mathf.Max(12f, Screen.width - buttonSize - 128f);
            // On the panel the stack is centred vertically, with at least 4 px at the top.
            // Otherwise it sits 108 px above the bottom edge, and no higher on screen than y = 70.
            float y = hasMapPanel
                ? mapPanelRect.y + UnityEngine.Mathf.Max(4f, (mapPanelRect.height - stackHeight) * 0.5f)
                : UnityEngine.Mathf.Max(70f, Screen.height - stackHeight - 108f);

            // Use the direct map-panel rect where available. Otherwise bound
            // the hit rectangle tightly around the drawn vertical toolbar.
            _toolbarHitRect = hasMapPanel
                ? mapPanelRect
                : new UnityEngine.Rect(x - 4f, y - 4f, buttonSize + 8f, stackHeight + 8f);
            _toolbarHitRectValid = true;

            // The tooltip is cleared before the buttons draw, so it only shows while a button is
            // hovered during this pass.
            _toolbarTooltip = string.Empty;
            _toolbarTooltipY = y;
            // GUI.depth and GUI.color are saved, forced for the toolbar, and restored at the end.
            // Later IMGUI drawing in the same pass therefore keeps its own settings.
            int oldDepth = UnityEngine.GUI.depth;
            UnityEngine.Color oldColor = UnityEngine.GUI.color;
            UnityEngine.GUI.depth = -700;
            UnityEngine.GUI.color = UnityEngine.Color.white;
            UnityEngine.Rect buttonRect = new UnityEngine.Rect(x, y, buttonSize, buttonSize);
            if (DrawToolbarIconButton(buttonRect, _jwButtonTexture, ManagerView.Full, "Wayfinder"))
            {
                ToggleView(ManagerView.Full);
            }

            // Each following button moves down by one button height plus the same 4 px gap that
            // stackHeight counts.
            buttonRect.y += buttonSize + 4f;
            if (DrawToolbarIconButton(buttonRect, _createControlTexture, ManagerView.Create, "Add Pin"))
            {
                ToggleView(ManagerView.Create);
            }

            buttonRect.y += buttonSize + 4f;
            if (DrawToolbarIconButton(buttonRect, _pinsControlTexture, ManagerView.Pins, "Pins"))
            {
                ToggleView(ManagerView.Pins);
            }

            buttonRect.y += buttonSize + 4f;
            if (DrawToolbarIconButton(buttonRect, _visibilityControlTexture, ManagerView.Visibility, "Visibility"))
            {
                ToggleView(ManagerView.Visibility);
            }

            buttonRect.y += buttonSize + 4f;
            if (DrawToolbarIconButton(buttonRect, _trackingControlTexture, ManagerView.Tracking, "Track / Travel"))
            {
                ToggleView(ManagerView.Tracking);
            }

            // The tooltip box is 128 px wide and ends 8 px left of the buttons. It is centred
            // vertically on the hovered button.
            if (!string.IsNullOrEmpty(_toolbarTooltip))
            {
                UnityEngine.Rect tooltipRect = new UnityEngine.Rect(
                    x - 128f - 8f,
                    _toolbarTooltipY + (buttonSize - 28f) * 0.5f,
                    128f,
                    28f);
                UnityEngine.GUI.Box(tooltipRect, _toolbarTooltip, _sectionStyle);
            }

            UnityEngine.GUI.color = oldColor;
            UnityEngine.GUI.depth = oldDepth;
        }

        /// <summary>
        /// Draws one toolbar button and returns whether it was clicked this pass. When the mouse is
        /// over it, it also records its tooltip text and y position for DrawMapButton.
        /// </summary>
        private bool DrawToolbarIconButton(UnityEngine.Rect rect, UnityEngine.Texture2D icon, ManagerView view, string tooltip)
        {
            // The button itself has no content and uses a style with no background. The icon is
            // drawn on top with a 7 px inset, so a 44 px button shows a 30 px icon.
            bool clicked = UnityEngine.GUI.Button(rect, UnityEngine.GUIContent.none, _toolbarButtonStyle);
            if (icon != null)
            {
                UnityEngine.GUI.DrawTexture(
                    new UnityEngine.Rect(rect.x + 7f, rect.y + 7f, rect.width - 14f, rect.height - 14f),
                    icon,
                    UnityEngine.ScaleMode.ScaleToFit,
                    true);
            }

            // The bronze outline marks the button whose view is currently open.
            if (Visible && _view == view)
            {
                DrawBronzeRect(rect, 2f);
            }

            UnityEngine.Event ev = UnityEngine.Event.current;
            if (ev != null && rect.Contains(ev.mousePosition))
            {
                _toolbarTooltip = tooltip ?? string.Empty;
                _toolbarTooltipY = rect.y;
            }

            return clicked;
        }

        /// <summary>
        /// A second press on the button of the open view closes the window. Any other press opens
        /// or switches to that button's view.
        /// </summary>
        private void ToggleView(ManagerView view)
        {
            if (Visible && _view == view)
            {
                Visible = false;
                CancelMapPlacement();
            }
            else
            {
                OpenView(view);
            }
        }

        /// <summary>
        /// Shows the given view and starts both grace timers. Placement stays armed only when
        /// switching to Create, the one view that holds the Place on Map control.
        /// </summary>
        private void OpenView(ManagerView view)
        {
            if (view != ManagerView.Create)
            {
                CancelMapPlacement();
            }

            _view = view;
            Visible = true;
            // The 0.25 s grace lets the window survive the frame where opening it makes the map
            // report closed; TickInput reads this value.
            _openedFromMapGraceUntil = UnityEngine.Time.unscaledTime + 0.25f;
            // For 0.12 s after opening, DrawWindow eats mouse events, so the opening click does
            // nothing inside the window.
            _ignoreUiMouseUntil = UnityEngine.Time.unscaledTime + 0.12f;
        }

        /// <summary>
        /// Sizes, clamps and draws the manager window. Nothing is drawn unless the window is
        /// visible and the large map is open.
        /// </summary>
        internal void Draw()
        {
            if (!Visible || !IsLargeMapOpen())
            {
                return;
            }

            EnsureTheme();

            UnityEngine.Vector2 desired = GetDesiredWindowSize();
            // The desired size is capped at the screen minus 80 px, but never below 520x380. On a
            // 1280x720 screen the Full view's 900x760 becomes 900x640.
            float width = UnityEngine.Mathf.Min(desired.x, UnityEngine.Mathf.Max(520f, Screen.width - 80f));
            float height = UnityEngine.Mathf.Min(desired.y, UnityEngine.Mathf.Max(380f, Screen.height - 80f));
            _windowRect.width = width;
            _windowRect.height = height;
            // The window is clamped so it stays fully on screen. If the window is larger than the
            // screen, Max(0, ...) pins it to the top-left corner.
            _windowRect.x = UnityEngine.Mathf.Clamp(_windowRect.x, 0f, UnityEngine.Mathf.Max(0f, Screen.width - width));
            _windowRect.y = UnityEngine.Mathf.Clamp(_windowRect.y, 0f, UnityEngine.Mathf.Max(0f, Screen.height - height));
            // GUI.Window returns the rectangle after any drag in this pass, and assigning it back
            // keeps the drag. The id is a fixed constant shared by every instance.
            _windowRect = UnityEngine.GUI.Window(913701, _windowRect, DrawWindow, string.Empty, _windowStyle);
        }

        /// <summary>
        /// Window callback: applies the custom skin, lays out the sections for _view, and makes the
        /// top strip draggable.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            UnityEngine.Event ev = UnityEngine.Event.current;
            // During the open grace period every mouse event is consumed before any control sees
            // it.
            if (ev != null
                && ev.isMouse
                && UnityEngine.Time.unscaledTime < _ignoreUiMouseUntil)
            {
                ev.Use();
            }

            // The five global skin styles are swapped for the themed ones, so plain GUILayout
            // calls pick up the theme. The finally block restores them even if a section throws.
            UnityEngine.GUIStyle oldButton = UnityEngine.GUI.skin.button;
            UnityEngine.GUIStyle oldLabel = UnityEngine.GUI.skin.label;
            UnityEngine.GUIStyle oldTextField = UnityEngine.GUI.skin.textField;
            UnityEngine.GUIStyle oldToggle = UnityEngine.GUI.skin.toggle;
            UnityEngine.GUIStyle oldBox = UnityEngine.GUI.skin.box;
            UnityEngine.GUI.skin.button = _buttonStyle;
            UnityEngine.GUI.skin.label = _labelStyle;
            UnityEngine.GUI.skin.textField = _textFieldStyle;
            UnityEngine.GUI.skin.toggle = _toggleStyle;
            UnityEngine.GUI.skin.box = _sectionStyle;
            try
            {
                DrawPanelBorder(new UnityEngine.Rect(0f, 0f, _windowRect.width, _windowRect.height));

                UnityEngine.GUILayout.BeginVertical();
                DrawManagerHeader();
                DrawHorizontalRule();

                // The search bar appears only in views that list pins. Pins and Tracking also get
                // a one-line hint under it.
                if (_view == ManagerView.Pins || _view == ManagerView.Tracking || _view == ManagerView.Full)
                {
                    DrawSearchBar();
                    if (_view == ManagerView.Pins)
                    {
                        UnityEngine.GUILayout.Label("Nearby discoveries stay easy to browse. Search a name to find remembered matches anywhere.", _subtitleStyle);
                    }
                    else if (_view == ManagerView.Tracking)
                    {
                        UnityEngine.GUILayout.Label("Tracked pins plus your remembered portals and vehicles.", _subtitleStyle);
                    }
                    UnityEngine.GUILayout.Space(5f);
                }

                // The scroll body takes the window height minus the header. Full reserves 132 px
                // and the other views 98 px, with 240 px as the minimum. A 640 px Full window
                // leaves 508 px.
                float bodyHeight = UnityEngine.Mathf.Max(240f, _windowRect.height - (_view == ManagerView.Full ? 132f : 98f));
                _contentScroll = UnityEngine.GUILayout.BeginScrollView(
                    _contentScroll,
                    false,
                    true,
                    UnityEngine.GUILayout.Height(bodyHeight));

                if (_view == ManagerView.Full)
                {
                    DrawVisibilitySection();
                    UnityEngine.GUILayout.Space(6f);
                    DrawBossSection();
                    UnityEngine.GUILayout.Space(6f);
                    DrawCreateSection();
                    UnityEngine.GUILayout.Space(8f);
                    DrawPinsEditorSection();
                }
                else if (_view == ManagerView.Create)
                {
                    DrawCreateSection();
                    UnityEngine.GUILayout.Space(8f);
                    UnityEngine.GUILayout.BeginVertical(_sectionStyle);
                    UnityEngine.GUILayout.Label("QUICK HELP", _subtitleStyle);
                    UnityEngine.GUILayout.Label("Choose a type/icon, arm Place on Map, then click once outside this panel.");
                    UnityEngine.GUILayout.Label("The full JW manager is still available from the medallion button.");
                    UnityEngine.GUILayout.EndVertical();
                }
                else if (_view == ManagerView.Visibility)
                {
                    DrawVisibilitySection();
                }
                else
                {
                    DrawPinsEditorSection();
                }

                UnityEngine.GUILayout.Space(12f);
                UnityEngine.GUILayout.EndScrollView();
                UnityEngine.GUILayout.EndVertical();
            }
            finally
            {
                UnityEngine.GUI.skin.button = oldButton;
                UnityEngine.GUI.skin.label = oldLabel;
                UnityEngine.GUI.skin.textField = oldTextField;
                UnityEngine.GUI.skin.toggle = oldToggle;
                UnityEngine.GUI.skin.box = oldBox;
            }

            // DragWindow is called after all controls, so header buttons still get their clicks.
            // The remaining top 42 px then drags the window, and the 10000 width covers any window
            // width.
            UnityEngine.GUI.DragWindow(new UnityEngine.Rect(0f, 0f, 10000f, 42f));
        }

        /// <summary>
        /// Draws the title row. FULL appears only outside the Full view, and X closes the window
        /// and disarms placement.
        /// </summary>
        private void DrawManagerHeader()
        {
            UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUILayout.Height(36f));
            if (_jwButtonTexture != null)
            {
                UnityEngine.GUILayout.Label(_jwButtonTexture, UnityEngine.GUILayout.Width(27f), UnityEngine.GUILayout.Height(27f));
            }

            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.Width(260f));
            UnityEngine.GUILayout.Label("ROBIN'S WAYFINDER", _titleStyle);
            UnityEngine.GUILayout.Label(GetViewTitle(), _subtitleStyle);
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.FlexibleSpace();

            // Switching to Full here sets _view directly instead of going through OpenView, so no
            // grace timers start.
            if (_view != ManagerView.Full)
            {
                if (UnityEngine.GUILayout.Button("FULL", UnityEngine.GUILayout.Width(54f), UnityEngine.GUILayout.Height(27f)))
                {
                    CancelMapPlacement();
                    _view = ManagerView.Full;
                }
            }

            if (UnityEngine.GUILayout.Button("X", UnityEngine.GUILayout.Width(34f), UnityEngine.GUILayout.Height(27f)))
            {
                Visible = false;
                CancelMapPlacement();
            }
            UnityEngine.GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the search row. The Tracking view hides the Favorites and Portals toggles; their
        /// values stay set and still feed _manager.Search.
        /// </summary>
        private void DrawSearchBar()
        {
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label(_view == ManagerView.Tracking ? "Tracked" : "Search", _subtitleStyle, UnityEngine.GUILayout.Width(52f));
            _search = DrawNamedTextField("pin_search", _search ?? string.Empty, UnityEngine.GUILayout.ExpandWidth(true));
            if (_view != ManagerView.Tracking)
            {
                _favoritesOnly = UnityEngine.GUILayout.Toggle(_favoritesOnly, "Favorites", UnityEngine.GUILayout.Width(92f));
                _portalsOnly = UnityEngine.GUILayout.Toggle(_portalsOnly, "Portals", UnityEngine.GUILayout.Width(78f));
            }
            UnityEngine.GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Each Draw*Section method wraps one body in a themed box with a small caption, so the
        /// Full view and the single-purpose views share the same blocks.
        /// </summary>
        private void DrawVisibilitySection()
        {
            UnityEngine.GUILayout.BeginVertical(_sectionStyle);
            UnityEngine.GUILayout.Label("VISIBILITY", _subtitleStyle);
            DrawCategoryVisibility();
            UnityEngine.GUILayout.EndVertical();
        }

        private void DrawBossSection()
        {
            UnityEngine.GUILayout.BeginVertical(_sectionStyle);
            UnityEngine.GUILayout.Label("BOSS LABELS", _subtitleStyle);
            DrawBossNamingControls();
            UnityEngine.GUILayout.EndVertical();
        }

        private void DrawCreateSection()
        {
            UnityEngine.GUILayout.BeginVertical(_sectionStyle);
            UnityEngine.GUILayout.Label("CREATE PIN", _subtitleStyle);
            DrawPlacementPalette();
            UnityEngine.GUILayout.EndVertical();
        }

        /// <summary>
        /// Two side-by-side boxes: the pin list on the left, and the full editor in the Full view
        /// or the compact editor otherwise. The list box is 370 px wide in Full and 330 px
        /// elsewhere.
        /// </summary>
        private void DrawPinsEditorSection()
        {
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.BeginVertical(_sectionStyle, UnityEngine.GUILayout.Width(_view == ManagerView.Full ? 370f : 330f));
            DrawPinList();
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.Space(7f);

            UnityEngine.GUILayout.BeginVertical(_sectionStyle, UnityEngine.GUILayout.ExpandWidth(true));
            if (_view == ManagerView.Full)
            {
                DrawEditor();
            }
            else
            {
                DrawCompactEditor();
            }
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.EndHorizontal();
        }

        private string GetViewTitle()
        {
            switch (_view)
            {
                case ManagerView.Create: return "ADD PIN";
                case ManagerView.Pins: return "PINS";
                case ManagerView.Visibility: return "VISIBILITY";
                case ManagerView.Tracking: return "TRACKED";
                default: return "PIN MANAGER";
            }
        }

        /// <summary>
        /// These are the preferred window sizes per view; Draw may shrink them to fit the screen.
        /// </summary>
        private UnityEngine.Vector2 GetDesiredWindowSize()
        {
            switch (_view)
            {
                case ManagerView.Create: return new UnityEngine.Vector2(680f, 540f);
                case ManagerView.Visibility: return new UnityEngine.Vector2(760f, 440f);
                case ManagerView.Pins: return new UnityEngine.Vector2(820f, 620f);
                case ManagerView.Tracking: return new UnityEngine.Vector2(760f, 560f);
                default: return new UnityEngine.Vector2(900f, 760f);
            }
        }

        /// <summary>
        /// Lays out one toggle button per category value, four per row. For example, 10 values give
        /// rows of 4, 4 and 2. A press flips that category's visibility in the service and
        /// refreshes the map.
        /// </summary>
        private void DrawCategoryVisibility()
        {
            // Enum.GetValues returns the members in ascending numeric order, so the buttons follow
            // the enum's value order.
            Array categories = Enum.GetValues(typeof(CalneMex.Wayfinder.Pins.WayfinderPinCategory));
            int columns = 4;
            for (int i = 0; i < categories.Length; i += columns)
            {
                UnityEngine.GUILayout.BeginHorizontal();
                for (int j = 0; j < columns && i + j < categories.Length; j++)
                {
                    CalneMex.Wayfinder.Pins.WayfinderPinCategory category = (CalneMex.Wayfinder.Pins.WayfinderPinCategory)categories.GetValue(i + j);
                    bool visible = _manager.IsCategoryVisible(category);
                    string label = (visible ? "[ON] " : "[OFF] ") + FriendlyCategoryName(category);
                    if (UnityEngine.GUILayout.Button(label, UnityEngine.GUILayout.Width(170f)))
                    {
                        _manager.SetCategoryVisible(category, !visible);
                        ForceMapRefresh();
                    }
                }
                UnityEngine.GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Builds the list of pin buttons. The service search result is narrowed by view, sorted by
        /// distance from the player, and capped at 120 rows.
        /// </summary>
        private void DrawPinList()
        {
            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.Width(350f));

            // The search is passed the query, the favorites flag, and Portal as a category filter
            // only when the Portals toggle is on; null means no category filter.
            System.Collections.Generic.List<CalneMex.Wayfinder.Pins.WayfinderPinRecord> records = _manager.Search(
                _search,
                _favoritesOnly,
                _portalsOnly ? CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal : (System.Nullable<CalneMex.Wayfinder.Pins.WayfinderPinCategory>)null,
                0);

            bool hasSearch = !string.IsNullOrEmpty((_search ?? string.Empty).Trim());
            // Without a local player the position falls back to zero. hasPlayer then turns off the
            // nearby filter, the distance sort and the distance text.
            UnityEngine.Vector3 playerPosition = Player.m_localPlayer == null
                ? UnityEngine.Vector3.zero
                : Player.m_localPlayer.transform.position;
            bool hasPlayer = Player.m_localPlayer != null;

            // The Tracking section is an actionable track/travel list, not a
            // browsing inventory.
            if (_view == ManagerView.Tracking)
            {
                // Tracking keeps only records that are tracked, Vehicle or Portal. Null entries
                // are dropped here too.
                records.RemoveAll(delegate (CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
                {
                    return record == null
                        || (!record.tracked
                            && record.category != CalneMex.Wayfinder.Pins.WayfinderPinCategory.Vehicle
                            && record.category != CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal);
                });
            }
            else if (_view == ManagerView.Pins && !hasSearch && hasPlayer)
            {
                // Only dense discovery categories are limited to the radius; every other pin stays
                // no matter how far away. The radius is at least 25 m. With 100 m, a pin at dx 60,
                // dz 90 gives 3600+8100 = 11700 > 10000, so it is removed.
                float radius = UnityEngine.Mathf.Max(25f, _config.NearbyDiscoveryListRadius.Value);
                float radiusSq = radius * radius;
                records.RemoveAll(delegate (CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
                {
                    // Null records are kept by this filter. The sort orders them last, and the
                    // draw loop skips them.
                    if (record == null || !IsDenseDiscoveryListCategory(record))
                    {
                        return false;
                    }

                    float dx = record.Position.x - playerPosition.x;
                    float dz = record.Position.z - playerPosition.z;
                    return dx * dx + dz * dz > radiusSq;
                });
            }

            if (hasPlayer)
            {
                records.Sort(delegate (CalneMex.Wayfinder.Pins.WayfinderPinRecord a, CalneMex.Wayfinder.Pins.WayfinderPinRecord b)
                {
                    // In Tracking, tracked records come before untracked portals and vehicles;
                    // distance only orders records within each group.
                    if (_view == ManagerView.Tracking)
                    {
                        bool at = a != null && a.tracked;
                        bool bt = b != null && b.tracked;
                        if (at != bt)
                        {
                            return at ? -1 : 1;
                        }
                    }

                    float da = HorizontalDistanceSq(a, playerPosition);
                    float db = HorizontalDistanceSq(b, playerPosition);
                    int distanceCompare = da.CompareTo(db);
                    // Records at equal distance are ordered by display name without regard to
                    // case, so the order stays stable from frame to frame.
                    if (distanceCompare == 0)
                    {
                        string an = a == null ? string.Empty : a.displayName;
                        string bn = b == null ? string.Empty : b.displayName;
                        return string.Compare(an, bn, StringComparison.OrdinalIgnoreCase);
                    }

                    return distanceCompare;
                });
            }

            // The header shows how many rows are drawn and adds "+" when more exist. With 150
            // matches it reads "Pins (120+)".
            int shown = UnityEngine.Mathf.Min(120, records.Count);
            UnityEngine.GUILayout.Label((_view == ManagerView.Tracking ? "Travel / Track (" : "Pins (") + shown + (records.Count > shown ? "+" : "") + ")");

            if (_view == ManagerView.Pins && !hasSearch)
            {
                UnityEngine.GUILayout.Label("Resources, sightings and habitats: nearby only in this list.", _subtitleStyle);
            }

            _pinScroll = UnityEngine.GUILayout.BeginScrollView(_pinScroll, UnityEngine.GUILayout.Height(260f));
            for (int i = 0; i < records.Count && i < 120; i++)
            {
                CalneMex.Wayfinder.Pins.WayfinderPinRecord record = records[i];
                if (record == null)
                {
                    continue;
                }

                // The name falls back to the subtype when the display name is empty, the same rule
                // Select uses for the rename buffer.
                string name = string.IsNullOrEmpty(record.displayName) ? record.subtype : record.displayName;
                // Track slots are stored from zero but shown from one: slot 0 reads "T1 • ".
                string trackPrefix = record.tracked && record.trackSlot >= 0
                    ? "T" + (record.trackSlot + 1) + " • "
                    : string.Empty;
                string stateBadge = string.Empty;
                // Vehicles get LIVE or LAST. Portals get LINK or OPEN only when they are live and
                // their connection state is known, so unknown portals show no badge.
                if (CalneMex.Wayfinder.Pins.WayfinderDynamicState.IsDynamicVehicle(record))
                {
                    stateBadge = record.dynamicLive ? "LIVE • " : "LAST • ";
                }
                else if (record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal
                    && record.portalLive
                    && record.portalConnectionKnown)
                {
                    stateBadge = record.portalConnected ? "LINK • " : "OPEN • ";
                }

                string relative = hasPlayer ? "  •  " + FormatRelativeLocation(playerPosition, record.Position) : string.Empty;
                string label = trackPrefix + stateBadge + (record.favorite ? "★ " : string.Empty) + name +
                    "  [" + FriendlyCategoryName(record.category) + "]" + relative;
                if (record.count > 1)
                {
                    label += " x" + record.count;
                }

                // Pins whose category is hidden on the map are still listed here, marked so the
                // player can see why they are missing from the map.
                if (!_manager.IsCategoryVisible(record.category))
                {
                    label += "  (map hidden)";
                }

                if (UnityEngine.GUILayout.Button(label))
                {
                    Select(record);
                }
            }
            UnityEngine.GUILayout.EndScrollView();
            UnityEngine.GUILayout.EndVertical();
        }

        /// <summary>
        /// True only for Resource, Sighting and Habitat records from sources other than Shared and
        /// Imported. Only these are limited to the nearby radius in the Pins view.
        /// </summary>
        private static bool IsDenseDiscoveryListCategory(CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
        {
            if (record == null || record.source == CalneMex.Wayfinder.Pins.WayfinderPinSource.Shared
                || record.source == CalneMex.Wayfinder.Pins.WayfinderPinSource.Imported)
            {
                return false;
            }

            return record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Resource
                || record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Sighting
                || record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Habitat;
        }

        /// <summary>
        /// Squared distance on the X/Z plane, ignoring height. Null records get float.MaxValue so
        /// they sort after every real pin.
        /// </summary>
        private static float HorizontalDistanceSq(CalneMex.Wayfinder.Pins.WayfinderPinRecord record, UnityEngine.Vector3 position)
        {
            if (record == null)
            {
                return float.MaxValue;
            }

            float dx = record.Position.x - position.x;
            float dz = record.Position.z - position.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Formats "distance + compass point" on the X/Z plane. A target at dx 30, dz 40 from the
        /// player gives "50m NE".
        /// </summary>
        private static string FormatRelativeLocation(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            float dx = to.x - from.x;
            float dz = to.z - from.z;
            float distance = UnityEngine.Mathf.Sqrt(dx * dx + dz * dz);
            string direction = CardinalDirection(dx, dz);
            return distance.ToString("0") + "m " + direction;
        }

        /// <summary>
        /// Maps an X/Z offset to one of eight compass points, each covering a 45 degree sector
        /// centred on its direction.
        /// </summary>
        private static string CardinalDirection(float dx, float dz)
        {
            // Offsets under 0.001 on both axes have no usable direction, so they read "HERE".
            if (UnityEngine.Mathf.Abs(dx) < 0.001f && UnityEngine.Mathf.Abs(dz) < 0.001f)
            {
                return "HERE";
            }

            // JW's map/world convention uses forward as +Z = North, +X = East.
            float heading = UnityEngine.Mathf.Atan2(dx, dz) * UnityEngine.Mathf.Rad2Deg;
            // Atan2 returns -180 to 180 degrees; adding 360 to negatives moves the heading into 0
            // to 360.
            if (heading < 0f)
            {
                heading += 360f;
            }

            string[] directions = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // The modulo wraps headings near 360 back to N. For 350, 350/45 = 7.78 rounds to 8,
            // and 8 % 8 = 0.
            int index = UnityEngine.Mathf.RoundToInt(heading / 45f) % 8;
            return directions[index];
        }

        /// <summary>
        /// The short editor used in the Pins and Tracking views: label, favorite, track and color
        /// presets, with Advanced switching to the Full view.
        /// </summary>
        private void DrawCompactEditor()
        {
            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.ExpandWidth(true));

            // When the selected id no longer resolves, the record is looked for again by category
            // and position, then re-selected so the id and buffers follow the recovered record.
            CalneMex.Wayfinder.Pins.WayfinderPinRecord record = _manager.Find(_selectedId);
            if (record == null && !string.IsNullOrEmpty(_selectedId))
            {
                record = RecoverSelectedRecord();
                if (record != null)
                {
                    Select(record);
                }
            }

            if (record == null)
            {
                UnityEngine.GUILayout.Label(_view == ManagerView.Tracking ? "Select a tracked pin, portal, or vehicle." : "Select a pin.");
                UnityEngine.GUILayout.Space(8f);
                UnityEngine.GUILayout.Label("The JW button opens the full advanced manager.", _subtitleStyle);
                UnityEngine.GUILayout.EndVertical();
                return;
            }

            UnityEngine.GUILayout.Label(string.IsNullOrEmpty(record.displayName) ? record.subtype : record.displayName, _titleStyle);
            UnityEngine.GUILayout.Label(FriendlyCategoryName(record.category), _subtitleStyle);
            if (CalneMex.Wayfinder.Pins.WayfinderDynamicState.IsDynamicVehicle(record))
            {
                string vehicleStatus = record.dynamicLive
                    ? "Vehicle • Live"
                    : "Vehicle • Last known " + CalneMex.Wayfinder.Pins.WayfinderDynamicState.FormatLastSeen(record);
                UnityEngine.GUILayout.Label(vehicleStatus);
                UnityEngine.GUILayout.Label("Label source: " + (record.vehicleNameOverride ? "Custom Wayfinder label" : "Vehicle type"));
            }

            if (record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal)
            {
                UnityEngine.GUILayout.Label("Portal tag: " + CalneMex.Wayfinder.Pins.WayfinderPortalState.GetTagLabel(record));
                UnityEngine.GUILayout.Label("Connection: " + CalneMex.Wayfinder.Pins.WayfinderPortalState.GetConnectionLabel(record));
                UnityEngine.GUILayout.Label(record.portalNameOverride
                    ? "Wayfinder label override; Valheim portal tag is unchanged."
                    : "Wayfinder label follows the Valheim portal tag.");
            }

            UnityEngine.GUILayout.Space(6f);
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Label", UnityEngine.GUILayout.Width(45f));
            _renameBuffer = DrawNamedTextField("rename_compact", _renameBuffer ?? string.Empty, UnityEngine.GUILayout.ExpandWidth(true));
            // Apply sends the buffer as it stands; an empty or unchanged label is passed to the
            // service unchanged.
            if (UnityEngine.GUILayout.Button("Apply", UnityEngine.GUILayout.Width(62f)))
            {
                _manager.Rename(record.id, _renameBuffer);
                ForceMapRefresh();
            }
            UnityEngine.GUILayout.EndHorizontal();

            // The reset button appears only when a custom label overrides the portal tag or
            // vehicle type. After the reset the buffer is reloaded from the updated record.
            if (record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal
                && record.portalNameOverride)
            {
                if (UnityEngine.GUILayout.Button("Use Portal Tag as Label"))
                {
                    _manager.UsePortalTagName(record.id);
                    CalneMex.Wayfinder.Pins.WayfinderPinRecord updatedPortal = _manager.Find(record.id);
                    _renameBuffer = updatedPortal == null ? string.Empty : updatedPortal.displayName;
                    ForceMapRefresh();
                }
            }
            else if (CalneMex.Wayfinder.Pins.WayfinderDynamicState.IsDynamicVehicle(record)
                && record.vehicleNameOverride)
            {
                if (UnityEngine.GUILayout.Button("Use Vehicle Type as Label"))
                {
                    _manager.UseVehicleTypeName(record.id);
                    CalneMex.Wayfinder.Pins.WayfinderPinRecord updatedVehicle = _manager.Find(record.id);
                    _renameBuffer = updatedVehicle == null ? string.Empty : updatedVehicle.displayName;
                    ForceMapRefresh();
                }
            }

            UnityEngine.GUILayout.Space(5f);
            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button(record.favorite ? "★ Favorite" : "☆ Favorite"))
            {
                _manager.SetFavorite(record.id, !record.favorite);
                ForceMapRefresh();
            }

            if (UnityEngine.GUILayout.Button(record.tracked ? "Stop Tracking" : "Track"))
            {
                // wasTracked is read before the call because SetTracked changes the record. A
                // false result means no slot was free. The slot number shown is record.trackSlot
                // as it stands after the call.
                bool wasTracked = record.tracked;
                bool ok = _manager.SetTracked(record.id, !wasTracked);
                _trackingStatus = !ok
                    ? "All tracking slots are in use."
                    : wasTracked
                        ? "Tracking stopped."
                        : "Tracking as T" + (record.trackSlot + 1) + ".";
                if (WayfinderPlugin.Map != null)
                {
                    WayfinderPlugin.Map.RefreshTrackedOverlays();
                }
            }
            UnityEngine.GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(_trackingStatus))
            {
                UnityEngine.GUILayout.Label(_trackingStatus, _subtitleStyle);
            }

            // Color presets are offered only for pins whose displayed icon is not an "item:" icon,
            // the same rule the full editor uses for scale and color.
            if (!HasInGameIcon(record))
            {
                UnityEngine.GUILayout.Space(5f);
                UnityEngine.GUILayout.Label("Color", _subtitleStyle);
                UnityEngine.GUILayout.BeginHorizontal();
                if (UnityEngine.GUILayout.Button("Default")) { ResetColorToDefault(record.id); }
                if (UnityEngine.GUILayout.Button("Red")) { ApplyColor(record.id, new UnityEngine.Color(0.95f, 0.28f, 0.25f, 1f)); }
                if (UnityEngine.GUILayout.Button("Gold")) { ApplyColor(record.id, new UnityEngine.Color(0.95f, 0.72f, 0.22f, 1f)); }
                if (UnityEngine.GUILayout.Button("Green")) { ApplyColor(record.id, new UnityEngine.Color(0.35f, 0.78f, 0.38f, 1f)); }
                if (UnityEngine.GUILayout.Button("Blue")) { ApplyColor(record.id, new UnityEngine.Color(0.30f, 0.62f, 0.95f, 1f)); }
                if (UnityEngine.GUILayout.Button("Purple")) { ApplyColor(record.id, new UnityEngine.Color(0.68f, 0.42f, 0.92f, 1f)); }
                UnityEngine.GUILayout.EndHorizontal();
            }

            UnityEngine.GUILayout.Space(8f);
            // Advanced switches the view directly and keeps the current selection, so the full
            // editor opens on the same pin.
            if (UnityEngine.GUILayout.Button("Advanced…"))
            {
                _view = ManagerView.Full;
            }
            UnityEngine.GUILayout.EndVertical();
        }

        /// <summary>
        /// The full editor: labels for portals and vehicles, favorite, tracking, category cycling,
        /// icon choice, scale and color for pins without item icons, and the two-step delete.
        /// </summary>
        private void DrawEditor()
        {
            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.ExpandWidth(true));

            CalneMex.Wayfinder.Pins.WayfinderPinRecord record = _manager.Find(_selectedId);
            if (record == null && !string.IsNullOrEmpty(_selectedId))
            {
                record = RecoverSelectedRecord();
                if (record != null)
                {
                    Select(record);
                }
            }

            if (record == null)
            {
                UnityEngine.GUILayout.Label("Select a Wayfinder pin to edit it.");
                UnityEngine.GUILayout.Space(8f);
                UnityEngine.GUILayout.Label("Choose a pin from the list or double-click a Wayfinder marker on the map.");
                UnityEngine.GUILayout.EndVertical();
                return;
            }

            UnityEngine.GUILayout.Label("Edit selected pin");
            // Category and source are shown with the enum's own names here, not
            // FriendlyCategoryName.
            UnityEngine.GUILayout.Label("Category: " + record.category + "   Source: " + record.source);
            if (CalneMex.Wayfinder.Pins.WayfinderDynamicState.IsDynamicVehicle(record))
            {
                string vehicleStatus = record.dynamicLive ? "LIVE" : "LAST KNOWN";
                UnityEngine.GUILayout.Label("Vehicle status: " + vehicleStatus + "   |   Last seen: " + CalneMex.Wayfinder.Pins.WayfinderDynamicState.FormatLastSeen(record));
            }

            if (record.category == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal)
            {
                UnityEngine.GUILayout.Label("Portal tag: " + CalneMex.Wayfinder.Pins.WayfinderPortalState.GetTagLabel(record));
                UnityEngine.GUILayout.Label("Connection: " + CalneMex.Wayfinder.Pins.WayfinderPortalState.GetConnectionLabel(record));
                UnityEngine.GUILayout.Label("Wayfinder label source: " + (record.portalNameOverride ? "Custom Wayfinder label" : "Portal tag sync"));
                UnityEngine.GUILayout.Label("Changing this Wayfinder label does not change the Valheim portal tag or connection.");

                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("Label", UnityEngine.GUILayout.Width(70f));
                _renameBuffer = DrawNamedTextField("rename_full_portal", _renameBuffer ?? string.Empty, UnityEngine.GUILayout.ExpandWidth(true));
                if (UnityEngine.GUILayout.Button("Apply", UnityEngine.GUILayout.Width(62f)))
                {
                    _manager.Rename(record.id, _renameBuffer);
                    ForceMapRefresh();
                }
                UnityEngine.GUILayout.EndHorizontal();

                if (record.portalNameOverride && UnityEngine.GUILayout.Button("Use Portal Tag as Label"))
                {
                    _manager.UsePortalTagName(record.id);
                    CalneMex.Wayfinder.Pins.WayfinderPinRecord updatedPortal = _manager.Find(record.id);
                    _renameBuffer = updatedPortal == null ? string.Empty : updatedPortal.displayName;
                    ForceMapRefresh();
                }

                // CountOtherPortalsWithTag is called even for an untagged portal, but its result
                // is shown only when the portal has a tag.
                int samePortalCount = _manager.CountOtherPortalsWithTag(record);
                if (!string.IsNullOrEmpty(record.portalTag))
                {
                    UnityEngine.GUILayout.Label("Other remembered portals with this tag: " + samePortalCount);
                    CalneMex.Wayfinder.Pins.WayfinderPinRecord partner = _manager.FindNearestPortalTagPartner(record);
                    if (partner != null)
                    {
                        // The distance to the nearest same-tag portal is measured on the X/Z plane
                        // and rounded to whole metres.
                        float dx = partner.Position.x - record.Position.x;
                        float dz = partner.Position.z - record.Position.z;
                        float dist = UnityEngine.Mathf.Sqrt(dx * dx + dz * dz);
                        string pname = string.IsNullOrEmpty(partner.displayName) ? "Portal" : partner.displayName;
                        UnityEngine.GUILayout.Label("Nearest same-tag portal: " + pname + " (" + dist.ToString("0") + "m)");
                    }
                }
            }

            if (CalneMex.Wayfinder.Pins.WayfinderDynamicState.IsDynamicVehicle(record))
            {
                UnityEngine.GUILayout.Label("Wayfinder label source: " + (record.vehicleNameOverride ? "Custom label tied to this vehicle" : "Automatic vehicle type"));
                UnityEngine.GUILayout.Label("Vehicle identity is tied to its stable world object, so movement does not replace a custom label.");

                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("Label", UnityEngine.GUILayout.Width(70f));
                _renameBuffer = DrawNamedTextField("rename_full_vehicle", _renameBuffer ?? string.Empty, UnityEngine.GUILayout.ExpandWidth(true));
                if (UnityEngine.GUILayout.Button("Apply", UnityEngine.GUILayout.Width(62f)))
                {
                    _manager.Rename(record.id, _renameBuffer);
                    ForceMapRefresh();
                }
                UnityEngine.GUILayout.EndHorizontal();

                if (record.vehicleNameOverride && UnityEngine.GUILayout.Button("Use Vehicle Type as Label"))
                {
                    _manager.UseVehicleTypeName(record.id);
                    CalneMex.Wayfinder.Pins.WayfinderPinRecord updatedVehicle = _manager.Find(record.id);
                    _renameBuffer = updatedVehicle == null ? string.Empty : updatedVehicle.displayName;
                    ForceMapRefresh();
                }
            }

            // The generic rename row appears only for pins that are neither portals nor vehicles,
            // so each record shows exactly one label field.
            if (record.category != CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal
                && !CalneMex.Wayfinder.Pins.WayfinderDynamicState.IsDynamicVehicle(record))
            {
                UnityEngine.GUILayout.BeginHorizontal();
                _renameBuffer = DrawNamedTextField("rename_full", _renameBuffer ?? string.Empty, UnityEngine.GUILayout.ExpandWidth(true));
                if (UnityEngine.GUILayout.Button("Rename", UnityEngine.GUILayout.Width(80f)))
                {
                    _manager.Rename(record.id, _renameBuffer);
                    ForceMapRefresh();
                }
                UnityEngine.GUILayout.EndHorizontal();
            }

            if (UnityEngine.GUILayout.Button(record.favorite ? "Remove Favorite" : "Favorite"))
            {
                _manager.SetFavorite(record.id, !record.favorite);
                ForceMapRefresh();
            }

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Tracked: " + _manager.TrackedCount + "/" + _manager.MaxTrackedPins, UnityEngine.GUILayout.Width(110f));
            if (UnityEngine.GUILayout.Button(record.tracked ? "Stop Tracking" : "Track Pin"))
            {
                bool wasTracked = record.tracked;
                bool ok = _manager.SetTracked(record.id, !wasTracked);
                // The failure text names the limit from MaxTrackedPins. The success text pairs the
                // one-based slot with the palette name of the zero-based slot.
                _trackingStatus = !ok
                    ? ("Tracking limit reached (" + _manager.MaxTrackedPins + ").")
                    : wasTracked
                        ? "Tracking stopped."
                        : ("Tracking slot " + (record.trackSlot + 1) + " — " + CalneMex.Wayfinder.Tracking.TrackedColorPalette.GetName(record.trackSlot) + ".");
                if (WayfinderPlugin.Map != null)
                {
                    WayfinderPlugin.Map.RefreshTrackedOverlays();
                }
            }
            UnityEngine.GUILayout.EndHorizontal();

            if (!string.IsNullOrEmpty(_trackingStatus))
            {
                UnityEngine.GUILayout.Label(_trackingStatus);
            }

            UnityEngine.GUILayout.BeginHorizontal();
            // Category cycling walks the enum in value order and wraps at both ends; see
            // NextCategory and PreviousCategory.
            if (UnityEngine.GUILayout.Button("< Category"))
            {
                CalneMex.Wayfinder.Pins.WayfinderPinCategory next = PreviousCategory(record.category);
                _manager.SetCategory(record.id, next);
                ForceMapRefresh();
            }
            if (UnityEngine.GUILayout.Button("Category >"))
            {
                CalneMex.Wayfinder.Pins.WayfinderPinCategory next = NextCategory(record.category);
                _manager.SetCategory(record.id, next);
                ForceMapRefresh();
            }
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.Space(7f);
            DrawExistingPinIconPicker(record);

            // Scale and color only apply to pins drawn with Wayfinder art. Item icons keep their
            // normal look, so these controls are replaced by a note.
            if (!HasInGameIcon(record))
            {
                UnityEngine.GUILayout.Label("Custom/fallback pin styling");
                UnityEngine.GUILayout.Label("Scale: " + _scaleBuffer.ToString("0.00"));
                // The slider range of 0.5 to 2.5 matches the clamp in Select. The value only
                // reaches the record when Apply Scale is pressed.
                _scaleBuffer = UnityEngine.GUILayout.HorizontalSlider(_scaleBuffer, 0.5f, 2.5f);
                if (UnityEngine.GUILayout.Button("Apply Scale"))
                {
                    _manager.SetScale(record.id, _scaleBuffer);
                    ForceMapRefresh();
                }

                UnityEngine.GUILayout.Label("Color presets");
                UnityEngine.GUILayout.BeginHorizontal();
                if (UnityEngine.GUILayout.Button("Default")) { ResetColorToDefault(record.id); }
                if (UnityEngine.GUILayout.Button("Red")) { ApplyColor(record.id, new UnityEngine.Color(0.95f, 0.28f, 0.25f, 1f)); }
                if (UnityEngine.GUILayout.Button("Gold")) { ApplyColor(record.id, new UnityEngine.Color(0.95f, 0.72f, 0.22f, 1f)); }
                if (UnityEngine.GUILayout.Button("Green")) { ApplyColor(record.id, new UnityEngine.Color(0.35f, 0.78f, 0.38f, 1f)); }
                if (UnityEngine.GUILayout.Button("Blue")) { ApplyColor(record.id, new UnityEngine.Color(0.30f, 0.62f, 0.95f, 1f)); }
                if (UnityEngine.GUILayout.Button("Purple")) { ApplyColor(record.id, new UnityEngine.Color(0.68f, 0.42f, 0.92f, 1f)); }
                UnityEngine.GUILayout.EndHorizontal();
                UnityEngine.GUILayout.Label("Default = original Wayfinder pin art / no tint.");
            }
            else
            {
                UnityEngine.GUILayout.Label("Using an in-game icon: size/color are kept at the icon's normal presentation.");
            }

            UnityEngine.GUILayout.Space(8f);
            // The confirm row shows only while the armed id matches this record. Selecting another
            // pin disarms it, because Select clears _deleteArmedId.
            if (_deleteArmedId == record.id)
            {
                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("Delete this pin?");
                if (UnityEngine.GUILayout.Button("YES", UnityEngine.GUILayout.Width(70f)))
                {
                    _manager.Delete(record.id);
                    // After a delete the selection is cleared. This keeps RecoverSelectedRecord
                    // from jumping to a nearby pin of the same category on the next pass.
                    _selectedId = string.Empty;
                    _deleteArmedId = string.Empty;
                    ForceMapRefresh();
                }
                if (UnityEngine.GUILayout.Button("Cancel", UnityEngine.GUILayout.Width(70f)))
                {
                    _deleteArmedId = string.Empty;
                }
                UnityEngine.GUILayout.EndHorizontal();
            }
            else
            {
                if (UnityEngine.GUILayout.Button("Delete Pin"))
                {
                    _deleteArmedId = record.id;
                }
            }

            UnityEngine.GUILayout.EndVertical();
        }

        /// <summary>
        /// The icon chooser for an existing pin: a search field, a Default button that is enabled
        /// only while an override is set, a 155 px scroll grid, and a line that shows the hovered
        /// or current icon.
        /// </summary>
        private void DrawExistingPinIconPicker(CalneMex.Wayfinder.Pins.WayfinderPinRecord selected)
        {
            if (selected == null)
            {
                return;
            }

            UnityEngine.GUILayout.BeginVertical(_sectionStyle);
            UnityEngine.GUILayout.Label("ICON", _subtitleStyle);
            _editIconSearch = DrawNamedTextField("edit_icon_search", _editIconSearch ?? string.Empty);
            RefreshEditIconSearch(selected.category);

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label(GetExistingPinIconSelectionLabel(selected), _subtitleStyle);
            UnityEngine.GUILayout.FlexibleSpace();
            // GUI.enabled is switched off around the Default button when no override exists, and
            // set back to true right after so the grid below stays clickable.
            UnityEngine.GUI.enabled = selected.iconOverride;
            if (UnityEngine.GUILayout.Button("Default", UnityEngine.GUILayout.Width(90f)))
            {
                if (_manager.ResetIconToDefault(selected.id))
                {
                    ForceMapRefresh();
                }
            }
            UnityEngine.GUI.enabled = true;
            UnityEngine.GUILayout.EndHorizontal();

            _editIconScroll = UnityEngine.GUILayout.BeginScrollView(_editIconScroll, UnityEngine.GUILayout.Height(155f));
            DrawEditIconPickerGrid(selected);
            UnityEngine.GUILayout.EndScrollView();

            // GUI.tooltip holds the tooltip of the hovered control, which is the icon name passed
            // to DrawIconButton. It replaces the selection line while an icon is hovered.
            if (!string.IsNullOrEmpty(UnityEngine.GUI.tooltip))
            {
                UnityEngine.GUILayout.Label(UnityEngine.GUI.tooltip, _subtitleStyle);
            }
            else
            {
                UnityEngine.GUILayout.Label(GetExistingPinIconSelectionLabel(selected), _subtitleStyle);
            }
            UnityEngine.GUILayout.EndVertical();
        }

        /// <summary>
        /// Runs the registry search again only when the query, the registry size or the pin
        /// category changed. Otherwise the cached list of at most 48 results is reused across
        /// frames.
        /// </summary>
        private void RefreshEditIconSearch(CalneMex.Wayfinder.Pins.WayfinderPinCategory category)
        {
            if (_icons == null || !_icons.IsBuilt)
            {
                _cachedEditIconResults.Clear();
                return;
            }

            // The registry count serves as the change signal for the registry. Adding icons
            // changes it and triggers a new search; a change that keeps the count the same does
            // not.
            int registryCount = _icons.All == null ? 0 : _icons.All.Count;
            string query = _editIconSearch ?? string.Empty;
            if (!string.Equals(query, _cachedEditIconQuery, StringComparison.Ordinal)
                || registryCount != _cachedEditIconRegistryCount
                || _cachedEditIconCategory != category)
            {
                _cachedEditIconQuery = query;
                _cachedEditIconRegistryCount = registryCount;
                _cachedEditIconCategory = category;
                _cachedEditIconResults = _icons.Search(query, category, 48);
            }
        }

        /// <summary>
        /// Eight icons per row, counting the leading Default button. The count starts at 0 so that
        /// Default brings it to 1, and a row breaks before every 8th button.
        /// </summary>
        private void DrawEditIconPickerGrid(CalneMex.Wayfinder.Pins.WayfinderPinRecord selected)
        {
            int count = 0;
            string displayedKey = GetDisplayedIconKey(selected);
            // Default is the selected state whenever the record has no icon override, whatever key
            // the policy resolves.
            bool defaultSelected = !selected.iconOverride;
            UnityEngine.Sprite defaultSprite = ResolveExistingPinDefaultPreviewSprite(selected);

            UnityEngine.GUILayout.BeginHorizontal();
            if (DrawIconButton(defaultSprite, defaultSelected, "Default"))
            {
                if (_manager.ResetIconToDefault(selected.id))
                {
                    ForceMapRefresh();
                }
            }
            count++;

            for (int i = 0; i < _cachedEditIconResults.Count; i++)
            {
                WayfinderIconEntry entry = _cachedEditIconResults[i];
                if (entry == null)
                {
                    continue;
                }

                if (count > 0 && count % 8 == 0)
                {
                    UnityEngine.GUILayout.EndHorizontal();
                    UnityEngine.GUILayout.BeginHorizontal();
                }

                string label = GetIconDisplayName(entry);
                // An icon is marked only when an override exists and its key matches the effective
                // key, ignoring case.
                bool selectedIcon = !defaultSelected && string.Equals(displayedKey, entry.Key, StringComparison.OrdinalIgnoreCase);
                if (DrawIconButton(entry.Sprite, selectedIcon, label))
                {
                    if (_manager.SetIcon(selected.id, entry.Key))
                    {
                        ForceMapRefresh();
                    }
                }

                count++;
            }

            UnityEngine.GUILayout.FlexibleSpace();
            UnityEngine.GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Preview for the Default button: the record's policy default icon when the registry has
        /// it, otherwise the generic sprite for its category.
        /// </summary>
        private UnityEngine.Sprite ResolveExistingPinDefaultPreviewSprite(CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
        {
            if (record == null || _icons == null)
            {
                return null;
            }

            string key = CalneMex.Wayfinder.Icons.WayfinderIconPolicy.GetDefaultIconKey(record);
            UnityEngine.Sprite sprite;
            if (!string.IsNullOrEmpty(key) && _icons.TryGet(key, out sprite))
            {
                return sprite;
            }

            return ResolveCategoryDefaultPreviewSprite(record.category);
        }

        /// <summary>
        /// Names the icon currently shown. The prefix tells whether it is the automatic default or
        /// an override, and the name falls back to the raw key, or to "Default" when the key is
        /// empty.
        /// </summary>
        private string GetExistingPinIconSelectionLabel(CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
        {
            if (record == null)
            {
                return "Selected: Default";
            }

            bool defaultSelected = !record.iconOverride;
            string displayedKey = GetDisplayedIconKey(record);
            WayfinderIconEntry entry = FindIconEntry(displayedKey);
            string displayedLabel = entry != null
                ? GetIconDisplayName(entry)
                : (string.IsNullOrEmpty(displayedKey) ? "Default" : displayedKey);

            if (defaultSelected)
            {
                return "Default: " + displayedLabel;
            }
            return "Selected: " + displayedLabel;
        }


        private static string GetDisplayedIconKey(CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
        {
            return record == null ? string.Empty : CalneMex.Wayfinder.Icons.WayfinderIconPolicy.GetEffectiveIconKey(record);
        }

        /// <summary>
        /// The create panel: a filterable type list, an icon grid for the chosen type, a name
        /// field, and two ways to place the pin, at the player or by clicking the map.
        /// </summary>
        private void DrawPlacementPalette()
        {
            UnityEngine.GUILayout.Label("Choose what you want to mark.");

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.Width(215f));
            UnityEngine.GUILayout.Label("Type", _subtitleStyle);
            _typeSearch = DrawNamedTextField("type_search", _typeSearch ?? string.Empty);

            _typeScroll = UnityEngine.GUILayout.BeginScrollView(_typeScroll, UnityEngine.GUILayout.Height(145f));
            Array categories = Enum.GetValues(typeof(CalneMex.Wayfinder.Pins.WayfinderPinCategory));
            // Matching ignores case by lowering both sides. "of interest" matches only the
            // friendly label "Point of Interest", while "pointof" matches only the enum name.
            string query = (_typeSearch ?? string.Empty).Trim().ToLowerInvariant();
            for (int i = 0; i < categories.Length; i++)
            {
                CalneMex.Wayfinder.Pins.WayfinderPinCategory category = (CalneMex.Wayfinder.Pins.WayfinderPinCategory)categories.GetValue(i);
                string label = FriendlyCategoryName(category);
                if (!string.IsNullOrEmpty(query)
                    && label.ToLowerInvariant().IndexOf(query, StringComparison.Ordinal) < 0
                    && category.ToString().ToLowerInvariant().IndexOf(query, StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                string prefix = category == _newPinCategory ? "• " : string.Empty;
                if (UnityEngine.GUILayout.Button(prefix + label))
                {
                    SelectNewPinCategory(category);
                }
            }
            UnityEngine.GUILayout.EndScrollView();
            UnityEngine.GUILayout.EndVertical();

            UnityEngine.GUILayout.Space(8f);
            UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.ExpandWidth(true));
            UnityEngine.GUILayout.Label("Icon", _subtitleStyle);
            _iconSearch = DrawNamedTextField("icon_search", _iconSearch ?? string.Empty);
            RefreshIconSearch();
            _iconScroll = UnityEngine.GUILayout.BeginScrollView(_iconScroll, UnityEngine.GUILayout.Height(145f));
            DrawIconPickerGrid();
            UnityEngine.GUILayout.EndScrollView();
            if (!string.IsNullOrEmpty(UnityEngine.GUI.tooltip))
            {
                UnityEngine.GUILayout.Label(UnityEngine.GUI.tooltip, _subtitleStyle);
            }
            else
            {
                UnityEngine.GUILayout.Label("Selected: " + _selectedIconLabel, _subtitleStyle);
            }
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.Space(5f);
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Name", UnityEngine.GUILayout.Width(45f));
            _newPinName = DrawNamedTextField("new_pin_name", _newPinName ?? string.Empty, UnityEngine.GUILayout.ExpandWidth(true));
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button("Create Here", UnityEngine.GUILayout.Width(110f)))
            {
                // Creating at the player also disarms map placement, so a later map click cannot
                // add a second pin.
                CancelMapPlacement();
                CreateSelectedPinAtPlayer();
            }

            if (UnityEngine.GUILayout.Button(_placeOnMapArmed ? "Cancel Map Placement" : "Place on Map", UnityEngine.GUILayout.Width(155f)))
            {
                // The same button arms and disarms placement. While it is armed,
                // BeforeVanillaMapLeftClick turns the next qualifying map click into a pin.
                _placeOnMapArmed = !_placeOnMapArmed;
            }

            UnityEngine.GUILayout.FlexibleSpace();
            UnityEngine.GUILayout.EndHorizontal();

            if (_placeOnMapArmed)
            {
                UnityEngine.GUILayout.Label("Click any spot on the large map to place it there.", _subtitleStyle);
            }
            else
            {
                UnityEngine.GUILayout.Label("Arm Place on Map to choose a location. Double-click an existing Wayfinder pin to select it.", _subtitleStyle);
            }
        }

        /// <summary>
        /// The new-pin icon grid: a "Category default" button, then the cached search results,
        /// eight per row.
        /// </summary>
        private void DrawIconPickerGrid()
        {
            int count = 0;
            UnityEngine.Sprite defaultSprite = ResolveCategoryDefaultPreviewSprite(_newPinCategory);

            UnityEngine.GUILayout.BeginHorizontal();
            // "Category default" is marked whenever no icon key is selected; an empty key is sent
            // to CreateManualPin in that case.
            if (DrawIconButton(defaultSprite, string.IsNullOrEmpty(_selectedIconKey), "Category default"))
            {
                _selectedIconKey = string.Empty;
                _selectedIconLabel = "Category default";
            }
            count++;

            for (int i = 0; i < _cachedIconResults.Count; i++)
            {
                WayfinderIconEntry entry = _cachedIconResults[i];
                if (entry == null)
                {
                    continue;
                }

                if (count > 0 && count % 8 == 0)
                {
                    UnityEngine.GUILayout.EndHorizontal();
                    UnityEngine.GUILayout.BeginHorizontal();
                }

                string label = GetIconDisplayName(entry);
                bool selected = string.Equals(_selectedIconKey, entry.Key, StringComparison.OrdinalIgnoreCase);
                if (DrawIconButton(entry.Sprite, selected, label))
                {
                    _selectedIconKey = entry.Key ?? string.Empty;
                    _selectedIconLabel = label;
                    // Picking a trophy icon while the type is Custom switches the type to
                    // Creature. That switch can clear the icon choice again if the icon does not
                    // fit Creature.
                    if (entry.IsTrophy && _newPinCategory == CalneMex.Wayfinder.Pins.WayfinderPinCategory.Custom)
                    {
                        SelectNewPinCategory(CalneMex.Wayfinder.Pins.WayfinderPinCategory.Creature);
                    }

                    // The name follows the picked icon only while the user has not typed their
                    // own, that is while it is empty or still the default text.
                    if (string.IsNullOrEmpty(_newPinName) || string.Equals(_newPinName, "New Wayfinder Pin", StringComparison.Ordinal))
                    {
                        _newPinName = CleanIconName(entry);
                    }
                }

                count++;
            }

            UnityEngine.GUILayout.FlexibleSpace();
            UnityEngine.GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Maps a category to its built-in preview key. PointOfInterest and Base share one sprite,
        /// and every category not listed gets the custom sprite. The result is null if the registry
        /// lacks the key.
        /// </summary>
        private UnityEngine.Sprite ResolveCategoryDefaultPreviewSprite(CalneMex.Wayfinder.Pins.WayfinderPinCategory category)
        {
            if (_icons == null)
            {
                return null;
            }

            string key;
            switch (category)
            {
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Resource: key = "wayfinder:resource"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Creature: key = "wayfinder:creature"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Dungeon: key = "wayfinder:dungeon"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.PointOfInterest:
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Base: key = "wayfinder:structure"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Spawner: key = "wayfinder:spawner"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Habitat: key = "wayfinder:habitat"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Sighting: key = "wayfinder:sighting"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Vehicle: key = "wayfinder:vehicle"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Trader: key = "wayfinder:trader"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Portal: key = "wayfinder:portal"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Outpost: key = "wayfinder:outpost"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Farm: key = "wayfinder:farm"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Dock: key = "wayfinder:dock"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Road: key = "wayfinder:road"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Bridge: key = "wayfinder:bridge"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Camp: key = "wayfinder:camp"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Storage: key = "wayfinder:storage"; break;
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Danger: key = "wayfinder:danger"; break;
                default: key = "wayfinder:custom"; break;
            }

            UnityEngine.Sprite sprite;
            return _icons.TryGet(key, out sprite) ? sprite : null;
        }

        /// <summary>
        /// Draws a fixed 42 px icon button that carries a hover tooltip and a bronze outline when
        /// selected, and returns whether it was clicked.
        /// </summary>
        private bool DrawIconButton(UnityEngine.Sprite sprite, bool selected, string tooltip)
        {
            UnityEngine.Rect rect = UnityEngine.GUILayoutUtility.GetRect(42f, 42f, UnityEngine.GUILayout.Width(42f), UnityEngine.GUILayout.Height(42f));
            bool clicked = UnityEngine.GUI.Button(rect, new UnityEngine.GUIContent(string.Empty, tooltip), _buttonStyle);
            if (sprite != null && sprite.texture != null)
            {
                UnityEngine.Rect iconRect = new UnityEngine.Rect(rect.x + 5f, rect.y + 5f, rect.width - 10f, rect.height - 10f);
                try
                {
                    // The sprite's pixel rectangle is turned into 0 to 1 texture coordinates, so
                    // only the sprite's region of a shared texture is drawn. A 32x32 sprite at
                    // (64,128) in a 256x256 texture gives (0.25, 0.5, 0.125, 0.125).
                    UnityEngine.Rect source = sprite.textureRect;
                    UnityEngine.Texture texture = sprite.texture;
                    UnityEngine.Rect uv = new UnityEngine.Rect(
                        source.x / texture.width,
                        source.y / texture.height,
                        source.width / texture.width,
                        source.height / texture.height);
                    UnityEngine.GUI.DrawTextureWithTexCoords(iconRect, texture, uv, true);
                }
                catch
                {
                    // If reading the sprite rectangle throws, the fallback draws the whole texture
                    // scaled to fit.
                    UnityEngine.GUI.DrawTexture(iconRect, sprite.texture, UnityEngine.ScaleMode.ScaleToFit, true);
                }
            }

            if (selected)
            {
                DrawBronzeRect(rect, 2f);
            }

            return clicked;
        }

        /// <summary>
        /// Same caching rule as RefreshEditIconSearch, keyed on _newPinCategory instead of the
        /// selected pin's category.
        /// </summary>
        private void RefreshIconSearch()
        {
            if (_icons == null || !_icons.IsBuilt)
            {
                _cachedIconResults.Clear();
                return;
            }

            int registryCount = _icons.All == null ? 0 : _icons.All.Count;
            string query = _iconSearch ?? string.Empty;
            if (!string.Equals(query, _cachedIconQuery, StringComparison.Ordinal)
                || registryCount != _cachedIconRegistryCount
                || _cachedIconCategory != _newPinCategory)
            {
                _cachedIconQuery = query;
                _cachedIconRegistryCount = registryCount;
                _cachedIconCategory = _newPinCategory;
                _cachedIconResults = _icons.Search(query, _newPinCategory, 48);
            }
        }

        /// <summary>
        /// Creates a pin at the local player's current position from the name, type and icon the
        /// palette holds. The new pin is selected, so the editor shows it. Nothing happens without
        /// a player.
        /// </summary>
        private void CreateSelectedPinAtPlayer()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            CalneMex.Wayfinder.Pins.WayfinderPinRecord created = _manager.CreateManualPin(
                _newPinName,
                _newPinCategory,
                Player.m_localPlayer.transform.position,
                _selectedIconKey);

            if (created != null)
            {
                Select(created);
                ForceMapRefresh();
            }
        }

        /// <summary>
        /// Left-button-down hook. Presses over the window or toolbar are consumed and reset the
        /// gesture. Presses elsewhere on the open map record the pointer and pass through.
        /// </summary>
        internal bool BeforeVanillaMapLeftDown()
        {
            if (!_config.Enabled.Value || !IsLargeMapOpen())
            {
                ResetMapPrimaryGesture();
                return true;
            }

            if (IsPointerOverWayfinderUi())
            {
                ResetMapPrimaryGesture();
                return false;
            }

            // The raw Input position is stored in screen coordinates, with the origin at
            // bottom-left, for the distance test in BeforeVanillaMapLeftClick.
            _mapPrimaryPointerDown = true;
            _mapPrimaryDownScreenPosition = new UnityEngine.Vector2(UnityEngine.Input.mousePosition.x, UnityEngine.Input.mousePosition.y);
            return true;
        }

        /// <summary>
        /// Left-click hook that places a pin at the clicked map point when placement is armed and
        /// the window is visible. Drags, clicks over the UI and clicks while not armed either pass
        /// through or are consumed without placing.
        /// </summary>
        internal bool BeforeVanillaMapLeftClick()
        {
            if (!_config.Enabled.Value || !IsLargeMapOpen())
            {
                ResetMapPrimaryGesture();
                return true;
            }

            if (IsPointerOverWayfinderUi())
            {
                ResetMapPrimaryGesture();
                return false;
            }

            // Keep the tool predictable. Valheim's native right click and
            // double-click inspector behavior stay untouched; Wayfinder
            // placement is attached only to the primary left click.
            if (!_placeOnMapArmed || !Visible)
            {
                ResetMapPrimaryGesture();
                return true;
            }

            UnityEngine.Vector2 currentPointer = new UnityEngine.Vector2(UnityEngine.Input.mousePosition.x, UnityEngine.Input.mousePosition.y);
            // Travel beyond the threshold counts as a pan and is passed to the game. A press at
            // (400,300) and release at (406,305) is 7.8 px, so it places; a release at (410,300)
            // is 10 px and pans.
            if (_mapPrimaryPointerDown
                && UnityEngine.Vector2.Distance(_mapPrimaryDownScreenPosition, currentPointer) > MapPlacementDragThresholdPixels)
            {
                ResetMapPrimaryGesture();
                return true;
            }

            // The gesture is reset before conversion, so a failed conversion cannot leave a stale
            // press for the next click.
            ResetMapPrimaryGesture();

            UnityEngine.Vector3 world;
            if (!TryScreenPointToWorld(UnityEngine.Input.mousePosition, out world))
            {
                // A click whose map point cannot be converted is still consumed while armed, so
                // the game does not treat it as its own click.
                return false;
            }

            CalneMex.Wayfinder.Pins.WayfinderPinRecord created = _manager.CreateManualPin(
                _newPinName,
                _newPinCategory,
                world,
                _selectedIconKey);

            if (created != null)
            {
                // Placement disarms after a successful create, so each armed click places one pin.
                // If creation fails, placement stays armed.
                CancelMapPlacement();
                Select(created);
                ForceMapRefresh();
            }

            return false;
        }

        /// <summary>
        /// Prefix for the native double-click. Whenever the plugin is enabled and the large map is
        /// open the result is always false, so the native handler never sees the double-click,
        /// whether or not it selects a pin.
        /// </summary>
        internal bool BeforeVanillaMapDoubleClick()
        {
            // Never forward a double-click on the open large map to the
            // native handler while the plugin is enabled.
            if (!_config.Enabled.Value || !IsLargeMapOpen())
            {
                // The plugin being off or the map being closed lets the double-click pass to the
                // game.
                return true;
            }

            if (IsPointerOverWayfinderUi())
            {
                return false;
            }

            UnityEngine.Vector3 world;
            if (!TryScreenPointToWorld(UnityEngine.Input.mousePosition, out world))
            {
                return false;
            }

            // The search radius is 22 world units on the X/Z plane around the clicked point.
            CalneMex.Wayfinder.Pins.WayfinderPinRecord existing = FindNearestWayfinderRecord(
                world,
                22f);

            if (existing != null)
            {
                CancelMapPlacement();
                _view = ManagerView.Pins;
                Visible = true;
                // This path uses longer grace periods than OpenView, 0.45 s and 0.18 s, and goes
                // to the Pins view with the found pin selected.
                _openedFromMapGraceUntil = UnityEngine.Time.unscaledTime + 0.45f;
                _ignoreUiMouseUntil = UnityEngine.Time.unscaledTime + 0.18f;
                Select(existing);
                if (existing.tracked && existing.trackSlot >= 0)
                {
                    _trackingStatus = "Tracking slot " + (existing.trackSlot + 1) + " — "
                        + CalneMex.Wayfinder.Tracking.TrackedColorPalette.GetName(existing.trackSlot) + ".";
                }
                else
                {
                    _trackingStatus = "Selected existing pin. Press Track Pin to track it.";
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the record nearest to a world point on the X/Z plane within radius, or null. The
        /// &lt;= test means the later of two equally near records wins, and a zero or negative
        /// radius returns null.
        /// </summary>
        private CalneMex.Wayfinder.Pins.WayfinderPinRecord FindNearestWayfinderRecord(UnityEngine.Vector3 worldPosition, float radius)
        {
            IReadOnlyList<CalneMex.Wayfinder.Pins.WayfinderPinRecord> records = _manager.Records;
            if (records == null || radius <= 0f)
            {
                return null;
            }

            CalneMex.Wayfinder.Pins.WayfinderPinRecord best = null;
            float bestDistSq = radius * radius;
            for (int i = 0; i < records.Count; i++)
            {
                CalneMex.Wayfinder.Pins.WayfinderPinRecord record = records[i];
                if (record == null)
                {
                    continue;
                }

                float dx = record.Position.x - worldPosition.x;
                float dz = record.Position.z - worldPosition.z;
                float distSq = dx * dx + dz * dz;
                if (distSq <= bestDistSq)
                {
                    bestDistSq = distSq;
                    best = record;
                }
            }

            return best;
        }
        /// <summary>
        /// Names each text field "JW_TEXT_" plus the id, so IMGUI's focused-control name shows
        /// which Wayfinder field has focus. Null values become empty strings both ways.
        /// </summary>
        private string DrawNamedTextField(string id, string value, params UnityEngine.GUILayoutOption[] options)
        {
            UnityEngine.GUI.SetNextControlName("JW_TEXT_" + (id ?? "field"));
            return UnityEngine.GUILayout.TextField(value ?? string.Empty, options);
        }

        /// <summary>
        /// True whenever the manager window is visible on the open large map, whether or not a text
        /// field has focus.
        /// </summary>
        internal bool ShouldSuppressGameplayInputForTextInput()
        {
            return _config.Enabled.Value && Visible && IsLargeMapOpen();
        }

        internal bool ShouldSuppressMapActionForTextInput()
        {
            // Keep compatible with older patch code while routing through the
            // broader gameplay-input suppression path.
            return ShouldSuppressGameplayInputForTextInput();
        }

        /// <summary>
        /// Writes an info line only when both debug settings are on, at most once per 0.25 s.
        /// Missing input names are logged as "unknown".
        /// </summary>
        internal void LogSuppressedGameplayInput(string inputName)
        {
            if (_config.DebugLogging.Value
                && _config.VerboseRuntimeLogging.Value
                && !(UnityEngine.Time.unscaledTime < _nextMapKeyDebugLogTime))
            {
                _nextMapKeyDebugLogTime = UnityEngine.Time.unscaledTime + 0.25f;
                _log.LogInfo("JW INPUT: text field captured gameplay input: " + (string.IsNullOrEmpty(inputName) ? "unknown" : inputName) + ".");
            }
        }

        internal bool ShouldBlockMapKeyboardInput()
        {
            return ShouldSuppressGameplayInputForTextInput();
        }

        /// <summary>
        /// Pointer input is blocked only while the mouse is over the visible window or the drawn
        /// toolbar. Zoom uses the same rule.
        /// </summary>
        internal bool ShouldBlockMapPointerInput()
        {
            return _config.Enabled.Value && IsLargeMapOpen() && IsPointerOverWayfinderUi();
        }

        internal bool ShouldBlockMapZoomInput()
        {
            return ShouldBlockMapPointerInput();
        }

        /// <summary>
        /// Tests the mouse against the window and the toolbar hit rect. Both are kept in GUI
        /// coordinates, while the mouse comes from Input in screen coordinates.
        /// </summary>
        private bool IsPointerOverWayfinderUi()
        {
            UnityEngine.Vector3 mousePosition = UnityEngine.Input.mousePosition;
            // Input has its origin at bottom-left and GUI at top-left, so y is flipped. On a 1080
            // px screen, a mouse y of 1000 becomes GUI y 80.
            UnityEngine.Vector2 guiPosition = new UnityEngine.Vector2(mousePosition.x, Screen.height - mousePosition.y);
            if (Visible && _windowRect.Contains(guiPosition))
            {
                return true;
            }

            // Treat the toolbar as a protected control surface: no map clicks
            // or scroll while interacting with it.
            return _toolbarHitRectValid && _toolbarHitRect.Contains(guiPosition);
        }

        /// <summary>
        /// Disarms map placement and forgets any half-finished press. Every path that closes the
        /// window or leaves the Create view calls it.
        /// </summary>
        private void CancelMapPlacement()
        {
            _placeOnMapArmed = false;
            ResetMapPrimaryGesture();
        }

        private void ResetMapPrimaryGesture()
        {
            _mapPrimaryPointerDown = false;
            _mapPrimaryDownScreenPosition = UnityEngine.Vector2.zero;
        }

        /// <summary>
        /// Converts a screen point to a world position through Minimap's ScreenToWorldPoint via
        /// reflection, accepting either a Vector3 or a Vector2 overload. The first overload that
        /// returns a Vector3 wins.
        /// </summary>
        internal static bool TryScreenPointToWorld(UnityEngine.Vector3 screenPoint, out UnityEngine.Vector3 worldPosition)
        {
            worldPosition = UnityEngine.Vector3.zero;
            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                return false;
            }

            for (int i = 0; i < MinimapMethods.Length; i++)
            {
                MethodInfo method = MinimapMethods[i];
                if (method == null || !string.Equals(method.Name, "ScreenToWorldPoint", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                // An overload that throws is skipped and the scan moves on. When none succeeds the
                // result is false and worldPosition stays zero.
                try
                {
                    object result = null;
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(UnityEngine.Vector3))
                    {
                        result = method.Invoke(minimap, new object[] { screenPoint });
                    }
                    else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(UnityEngine.Vector2))
                    {
                        result = method.Invoke(minimap, new object[] { new UnityEngine.Vector2(screenPoint.x, screenPoint.y) });
                    }
                    else
                    {
                        continue;
                    }

                    if (result is UnityEngine.Vector3)
                    {
                        worldPosition = (UnityEngine.Vector3)result;
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Changes the new-pin type and forces the icon grid to search again. A selected icon that
        /// the registry says does not fit the new type is dropped back to the category default.
        /// </summary>
        private void SelectNewPinCategory(CalneMex.Wayfinder.Pins.WayfinderPinCategory category)
        {
            _newPinCategory = category;
            _cachedIconQuery = null;
            _cachedIconCategory = (CalneMex.Wayfinder.Pins.WayfinderPinCategory)(-1);
            if (!string.IsNullOrEmpty(_selectedIconKey) && _icons != null)
            {
                WayfinderIconEntry entry = FindIconEntry(_selectedIconKey);
                if (entry != null && !_icons.IsCompatibleWithCategory(entry, category))
                {
                    _selectedIconKey = string.Empty;
                    _selectedIconLabel = "Category default";
                }
            }
        }

        /// <summary>
        /// Linear search of the whole registry for a key, ignoring case. The first match wins;
        /// empty keys and a missing registry return null.
        /// </summary>
        private WayfinderIconEntry FindIconEntry(string key)
        {
            if (_icons == null || _icons.All == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            for (int i = 0; i < _icons.All.Count; i++)
            {
                WayfinderIconEntry entry = _icons.All[i];
                if (entry != null && string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Boss label editor. While overrides are off it shows only a switch. Otherwise it cycles
        /// through known boss keys, edits each display name in a buffer, and writes the name to
        /// config on Apply.
        /// </summary>
        private void DrawBossNamingControls()
        {
            if (!_config.OverrideVanillaBossNames.Value)
            {
                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("Native boss labels: vanilla", UnityEngine.GUILayout.Width(180f));
                if (UnityEngine.GUILayout.Button("Use Wayfinder Names", UnityEngine.GUILayout.Width(150f)))
                {
                    _config.OverrideVanillaBossNames.Value = true;
                    // Clearing the buffer makes the next pass reload it from config for the
                    // current key.
                    _bossNameBuffer = string.Empty;
                    ForceMapRefresh();
                }
                UnityEngine.GUILayout.EndHorizontal();
                return;
            }

            string[] keys = WayfinderBossNaming.KnownKeys;
            if (keys == null || keys.Length == 0)
            {
                return;
            }

            _bossNameIndex = UnityEngine.Mathf.Clamp(_bossNameIndex, 0, keys.Length - 1);
            string selectedKey = keys[_bossNameIndex];
            // An empty buffer is refilled from config on every pass, so clearing the field shows
            // the stored name again on the next frame.
            if (string.IsNullOrEmpty(_bossNameBuffer))
            {
                _bossNameBuffer = WayfinderBossNaming.GetDisplayName(_config, selectedKey);
            }

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Boss label", UnityEngine.GUILayout.Width(70f));
            if (UnityEngine.GUILayout.Button("<", UnityEngine.GUILayout.Width(30f)))
            {
                // Stepping back wraps to the last key. With 3 keys, index 0 becomes (0-1+3)%3 = 2.
                // Every step reloads the buffer, so unapplied text is lost.
                _bossNameIndex = (_bossNameIndex - 1 + keys.Length) % keys.Length;
                _bossNameBuffer = WayfinderBossNaming.GetDisplayName(_config, keys[_bossNameIndex]);
            }

            UnityEngine.GUILayout.Label(WayfinderBossNaming.DefaultDisplayName(keys[_bossNameIndex]), UnityEngine.GUILayout.Width(85f));
            if (UnityEngine.GUILayout.Button(">", UnityEngine.GUILayout.Width(30f)))
            {
                _bossNameIndex = (_bossNameIndex + 1) % keys.Length;
                _bossNameBuffer = WayfinderBossNaming.GetDisplayName(_config, keys[_bossNameIndex]);
            }

            _bossNameBuffer = DrawNamedTextField("boss_name", _bossNameBuffer ?? string.Empty, UnityEngine.GUILayout.Width(180f));
            if (UnityEngine.GUILayout.Button("Apply", UnityEngine.GUILayout.Width(60f)))
            {
                WayfinderBossNaming.SetDisplayName(_config, keys[_bossNameIndex], _bossNameBuffer);
                ForceMapRefresh();
            }

            if (UnityEngine.GUILayout.Button("Vanilla Names", UnityEngine.GUILayout.Width(100f)))
            {
                _config.OverrideVanillaBossNames.Value = false;
                ForceMapRefresh();
            }

            UnityEngine.GUILayout.EndHorizontal();
        }

        /// <summary>
        /// True when the effective icon key starts with "item:", ignoring case. Such pins skip
        /// scale and color controls in both editors.
        /// </summary>
        private static bool HasInGameIcon(CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
        {
            string key = GetDisplayedIconKey(record);
            return !string.IsNullOrEmpty(key) && key.StartsWith("item:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds every texture and style once, on the first GUI pass that needs them. Styles copy
        /// the current skin's entries and then override backgrounds and colors.
        /// </summary>
        private void EnsureTheme()
        {
            if (_windowStyle != null)
            {
                return;
            }

            _panelTexture = MakeSolidTexture(new UnityEngine.Color32(20, 22, 24, 248), "JW Panel");
            _buttonTexture = MakeSolidTexture(new UnityEngine.Color32(43, 44, 43, 255), "JW Button");
            _buttonHoverTexture = MakeSolidTexture(new UnityEngine.Color32(72, 61, 45, 255), "JW Button Hover");
            _fieldTexture = MakeSolidTexture(new UnityEngine.Color32(28, 30, 31, 255), "JW Field");
            _sectionTexture = MakeSolidTexture(new UnityEngine.Color32(30, 32, 33, 238), "JW Section");

            // The medallion is a raw 26x26 RGBA32 resource with rows flipped while loading. Any
            // read failure leaves the texture null, and the header and toolbar then skip the
            // image.
            _jwButtonTexture = LoadEmbeddedRgba(
                "CalneMex.Wayfinder.Assets.wayfinder_compass_jw_small.rgba",
                26,
                26,
                "JW Pin Manager Button",
                true);

            _createControlTexture = MakeControlGlyphTexture(ControlGlyph.Create, "JW Add Pin");
            _pinsControlTexture = MakeControlGlyphTexture(ControlGlyph.Pins, "JW Pins");
            _visibilityControlTexture = MakeControlGlyphTexture(ControlGlyph.Visibility, "JW Visibility");
            _trackingControlTexture = MakeControlGlyphTexture(ControlGlyph.Tracking, "JW Track");

            UnityEngine.Color bronze = new UnityEngine.Color32(188, 151, 99, 255);
            UnityEngine.Color parchment = new UnityEngine.Color32(224, 216, 195, 255);
            UnityEngine.Color muted = new UnityEngine.Color32(151, 148, 138, 255);

            // Each style is a new GUIStyle copied from the skin, so changing its backgrounds
            // leaves the shared skin styles alone.
            _windowStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.window);
            _windowStyle.normal.background = _panelTexture;
            _windowStyle.hover.background = _panelTexture;
            _windowStyle.active.background = _panelTexture;
            _windowStyle.focused.background = _panelTexture;
            _windowStyle.onNormal.background = _panelTexture;
            _windowStyle.onHover.background = _panelTexture;
            _windowStyle.onActive.background = _panelTexture;
            _windowStyle.onFocused.background = _panelTexture;
            _windowStyle.padding = new UnityEngine.RectOffset(12, 12, 10, 12);

            _buttonStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.button);
            _buttonStyle.normal.background = _buttonTexture;
            _buttonStyle.hover.background = _buttonTexture;
            _buttonStyle.active.background = _buttonTexture;
            _buttonStyle.focused.background = _buttonTexture;
            _buttonStyle.onNormal.background = _buttonTexture;
            _buttonStyle.onHover.background = _buttonTexture;
            _buttonStyle.onActive.background = _buttonTexture;
            _buttonStyle.onFocused.background = _buttonTexture;
            _buttonStyle.normal.textColor = parchment;
            _buttonStyle.hover.textColor = parchment;
            _buttonStyle.active.textColor = parchment;
            _buttonStyle.focused.textColor = parchment;
            _buttonStyle.onNormal.textColor = parchment;
            _buttonStyle.onHover.textColor = parchment;
            _buttonStyle.onActive.textColor = parchment;
            _buttonStyle.onFocused.textColor = parchment;
            _buttonStyle.fontStyle = UnityEngine.FontStyle.Bold;
            _buttonStyle.padding = new UnityEngine.RectOffset(8, 8, 5, 5);

            _textFieldStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.textField);
            _textFieldStyle.normal.background = _fieldTexture;
            _textFieldStyle.focused.background = _fieldTexture;
            _textFieldStyle.hover.background = _fieldTexture;
            _textFieldStyle.active.background = _fieldTexture;
            _textFieldStyle.onNormal.background = _fieldTexture;
            _textFieldStyle.onHover.background = _fieldTexture;
            _textFieldStyle.onActive.background = _fieldTexture;
            _textFieldStyle.onFocused.background = _fieldTexture;
            _textFieldStyle.normal.textColor = parchment;
            _textFieldStyle.focused.textColor = UnityEngine.Color.white;
            _textFieldStyle.padding = new UnityEngine.RectOffset(7, 7, 5, 5);

            _labelStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label);
            _labelStyle.normal.textColor = parchment;

            _toggleStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.toggle);
            _toggleStyle.normal.textColor = parchment;
            _toggleStyle.onNormal.textColor = bronze;
            _toggleStyle.hover.textColor = UnityEngine.Color.white;
            _toggleStyle.active.textColor = parchment;
            _toggleStyle.focused.textColor = parchment;
            _toggleStyle.onHover.textColor = bronze;
            _toggleStyle.onActive.textColor = bronze;
            _toggleStyle.onFocused.textColor = bronze;

            _sectionStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.box);
            _sectionStyle.normal.background = _sectionTexture;
            _sectionStyle.normal.textColor = parchment;
            _sectionStyle.padding = new UnityEngine.RectOffset(8, 8, 7, 8);
            _sectionStyle.margin = new UnityEngine.RectOffset(2, 2, 2, 2);

            _mapButtonStyle = new UnityEngine.GUIStyle(_buttonStyle);

            // The toolbar style starts from GUIStyle.none, so the button draws no background of
            // its own. Only the icon and the bronze outline are visible.
            _toolbarButtonStyle = new UnityEngine.GUIStyle(UnityEngine.GUIStyle.none);
            _toolbarButtonStyle.alignment = UnityEngine.TextAnchor.MiddleCenter;
            _toolbarButtonStyle.fontSize = 10;

            _titleStyle = new UnityEngine.GUIStyle(_labelStyle);
            _titleStyle.normal.textColor = bronze;
            _titleStyle.fontSize = 15;
            _titleStyle.fontStyle = UnityEngine.FontStyle.Bold;

            _subtitleStyle = new UnityEngine.GUIStyle(_labelStyle);
            _subtitleStyle.normal.textColor = muted;
            _subtitleStyle.fontSize = 10;
            _subtitleStyle.fontStyle = UnityEngine.FontStyle.Bold;
        }

        /// <summary>
        /// Draws a 32x32 bronze line glyph on a transparent texture for one toolbar button.
        /// SetPixel's origin is the bottom-left, so larger y values are higher in the image.
        /// </summary>
        private static UnityEngine.Texture2D MakeControlGlyphTexture(ControlGlyph glyph, string name)
        {
            const int size = 32;
            UnityEngine.Texture2D texture = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            texture.name = name;

            UnityEngine.Color32 transparent = new UnityEngine.Color32(0, 0, 0, 0);
            UnityEngine.Color32 bronze = new UnityEngine.Color32(205, 166, 106, 255);
            // SetPixels32 fills every pixel with transparent black before drawing, since a new
            // Texture2D's initial contents are not defined.
            UnityEngine.Color32[] clear = new UnityEngine.Color32[size * size];
            for (int i = 0; i < clear.Length; i++)
            {
                clear[i] = transparent;
            }
            texture.SetPixels32(clear);

            switch (glyph)
            {
                case ControlGlyph.Create:
                    DrawGlyphDiamond(texture, 16, 16, 11, bronze, 1);
                    DrawGlyphLine(texture, 16, 9, 16, 23, bronze, 2);
                    DrawGlyphLine(texture, 9, 16, 23, 16, bronze, 2);
                    break;

                case ControlGlyph.Pins:
                    DrawGlyphPin(texture, 9, 20, bronze);
                    DrawGlyphPin(texture, 16, 13, bronze);
                    DrawGlyphPin(texture, 23, 20, bronze);
                    break;

                case ControlGlyph.Visibility:
                    DrawGlyphEllipse(texture, 16, 16, 12, 7, bronze, 1);
                    DrawGlyphCircle(texture, 16, 16, 3, bronze, 2);
                    break;

                default:
                    DrawGlyphCircle(texture, 16, 16, 9, bronze, 1);
                    DrawGlyphCircle(texture, 16, 16, 3, bronze, 1);
                    DrawGlyphLine(texture, 16, 4, 16, 10, bronze, 1);
                    DrawGlyphLine(texture, 16, 22, 16, 28, bronze, 1);
                    DrawGlyphLine(texture, 4, 16, 10, 16, bronze, 1);
                    DrawGlyphLine(texture, 22, 16, 28, 16, bronze, 1);
                    break;
            }

            // Apply(false, true) uploads the pixels and makes the texture no longer readable. No
            // further SetPixel calls may follow.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Draws a map pin with a round head at (x, y) and a stem plus two slanted strokes that
        /// meet at y-10, which points downward in texture coordinates.
        /// </summary>
        private static void DrawGlyphPin(UnityEngine.Texture2D texture, int x, int y, UnityEngine.Color32 color)
        {
            DrawGlyphCircle(texture, x, y, 4, color, 2);
            DrawGlyphLine(texture, x, y - 4, x, y - 10, color, 2);
            DrawGlyphLine(texture, x - 3, y - 6, x, y - 10, color, 1);
            DrawGlyphLine(texture, x + 3, y - 6, x, y - 10, color, 1);
        }

        /// <summary>
        /// Four lines join the top, right, bottom and left points at the given radius from the
        /// centre.
        /// </summary>
        private static void DrawGlyphDiamond(UnityEngine.Texture2D texture, int cx, int cy, int radius, UnityEngine.Color32 color, int thickness)
        {
            DrawGlyphLine(texture, cx, cy + radius, cx + radius, cy, color, thickness);
            DrawGlyphLine(texture, cx + radius, cy, cx, cy - radius, color, thickness);
            DrawGlyphLine(texture, cx, cy - radius, cx - radius, cy, color, thickness);
            DrawGlyphLine(texture, cx - radius, cy, cx, cy + radius, color, thickness);
        }

        /// <summary>
        /// The outline is 120 points at 3 degree steps, each stamped at the given thickness. The
        /// points are not joined by lines.
        /// </summary>
        private static void DrawGlyphEllipse(UnityEngine.Texture2D texture, int cx, int cy, int rx, int ry, UnityEngine.Color32 color, int thickness)
        {
            for (int step = 0; step < 360; step += 3)
            {
                float angle = step * UnityEngine.Mathf.Deg2Rad;
                int x = UnityEngine.Mathf.RoundToInt(cx + UnityEngine.Mathf.Cos(angle) * rx);
                int y = UnityEngine.Mathf.RoundToInt(cy + UnityEngine.Mathf.Sin(angle) * ry);
                SetGlyphPixel(texture, x, y, color, thickness);
            }
        }

        private static void DrawGlyphCircle(UnityEngine.Texture2D texture, int cx, int cy, int radius, UnityEngine.Color32 color, int thickness)
        {
            DrawGlyphEllipse(texture, cx, cy, radius, radius, color, thickness);
        }

        /// <summary>
        /// Bresenham line from (x0, y0) to (x1, y1), stamping every step and including both ends.
        /// For (16,9) to (16,23), dx is 0, so each step only moves y, giving 15 pixels.
        /// </summary>
        private static void DrawGlyphLine(UnityEngine.Texture2D texture, int x0, int y0, int x1, int y1, UnityEngine.Color32 color, int thickness)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;

            while (true)
            {
                SetGlyphPixel(texture, x0, y0, color, thickness);
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }

                int e2 = 2 * error;
                if (e2 >= dy)
                {
                    error += dy;
                    x0 += sx;
                }
                if (e2 <= dx)
                {
                    error += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Stamps a square of side 2*thickness-1 around the point: thickness 1 is one pixel,
        /// thickness 2 is a 3x3 block. Pixels outside the texture are skipped.
        /// </summary>
        private static void SetGlyphPixel(UnityEngine.Texture2D texture, int x, int y, UnityEngine.Color32 color, int thickness)
        {
            if (texture == null)
            {
                return;
            }

            int reach = UnityEngine.Mathf.Max(0, thickness - 1);
            for (int yy = -reach; yy <= reach; yy++)
            {
                for (int xx = -reach; xx <= reach; xx++)
                {
                    int px = x + xx;
                    int py = y + yy;
                    if (px >= 0 && py >= 0 && px < texture.width && py < texture.height)
                    {
                        texture.SetPixel(px, py, color);
                    }
                }
            }
        }

        /// <summary>
        /// A 1x1 texture that GUI styles stretch over any background, so one color fills the whole
        /// control.
        /// </summary>
        private static UnityEngine.Texture2D MakeSolidTexture(UnityEngine.Color color, string name)
        {
            UnityEngine.Texture2D texture = new UnityEngine.Texture2D(1, 1, UnityEngine.TextureFormat.RGBA32, false);
            texture.name = name;
            texture.SetPixel(0, 0, color);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Reads exactly width*height*4 bytes of raw RGBA32 from an embedded resource into a
        /// texture. A missing resource, a short stream or any exception returns null.
        /// </summary>
        private static UnityEngine.Texture2D LoadEmbeddedRgba(string resourceName, int width, int height, string textureName, bool flipVertical)
        {
            try
            {
                using (System.IO.Stream stream = typeof(WayfinderPinManagerUI).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // A 26x26 image needs 26*26*4 = 2704 bytes. Bytes past that in the stream are
                    // never read.
                    int expected = width * height * 4;
                    byte[] data = new byte[expected];
                    int readCount = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream ends.
                    while (readCount < data.Length)
                    {
                        int read = stream.Read(data, readCount, data.Length - readCount);
                        if (read <= 0)
                        {
                            break;
                        }
                        readCount += read;
                    }

                    if (readCount != expected)
                    {
                        return null;
                    }

                    UnityEngine.Texture2D texture = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, false);
                    texture.name = textureName;

                    if (flipVertical)
                    {
                        // Swaps whole rows from the outside in. For height 26, rows 0 and 25 swap
                        // first and 13 swaps are made. With an odd height the middle row stays in
                        // place.
                        int stride = width * 4;
                        byte[] row = new byte[stride];
                        for (int top = 0; top < height / 2; top++)
                        {
                            int topOffset = top * stride;
                            int bottomOffset = (height - 1 - top) * stride;
                            Buffer.BlockCopy(data, topOffset, row, 0, stride);
                            Buffer.BlockCopy(data, bottomOffset, data, topOffset, stride);
                            Buffer.BlockCopy(row, 0, data, bottomOffset, stride);
                        }
                    }

                    texture.LoadRawTextureData(data);
                    texture.Apply(false, true);
                    return texture;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Draws a 1 px border just inside the rectangle using the white texture tinted by
        /// GUI.color, then puts the previous color back.
        /// </summary>
        private void DrawPanelBorder(UnityEngine.Rect rect)
        {
            UnityEngine.Color old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color32(184, 144, 88, 210);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x, rect.y, rect.width, 1f), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x, rect.yMax - 1f, rect.width, 1f), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x, rect.y, 1f, rect.height), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.xMax - 1f, rect.y, 1f, rect.height), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = old;
        }

        /// <summary>
        /// Same technique as DrawPanelBorder with a chosen thickness. It outlines the toolbar
        /// button of the open view and the selected icon buttons.
        /// </summary>
        private void DrawBronzeRect(UnityEngine.Rect rect, float thickness)
        {
            UnityEngine.Color old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color32(188, 151, 99, 235);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x, rect.y, rect.width, thickness), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x, rect.yMax - thickness, rect.width, thickness), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.x, rect.y, thickness, rect.height), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.xMax - thickness, rect.y, thickness, rect.height), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = old;
        }

        /// <summary>
        /// Reserves a 1 px full-width layout row, fills it with a tinted line, and adds 5 px of
        /// space below.
        /// </summary>
        private void DrawHorizontalRule()
        {
            UnityEngine.Rect rect = UnityEngine.GUILayoutUtility.GetRect(1f, 1f, UnityEngine.GUILayout.ExpandWidth(true));
            UnityEngine.Color old = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color32(129, 103, 67, 190);
            UnityEngine.GUI.DrawTexture(rect, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = old;
            UnityEngine.GUILayout.Space(5f);
        }

        /// <summary>
        /// Four categories get display names; every other one shows its enum name.
        /// </summary>
        private static string FriendlyCategoryName(CalneMex.Wayfinder.Pins.WayfinderPinCategory category)
        {
            switch (category)
            {
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Creature: return "Creature Marker";
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Sighting: return "Enemy Sightings";
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.Boss: return "Bosses";
                case CalneMex.Wayfinder.Pins.WayfinderPinCategory.PointOfInterest: return "Point of Interest";
                default: return category.ToString();
            }
        }

        /// <summary>
        /// The display name plus " [Trophy]" for trophy entries. The picker tooltips and selection
        /// labels use it.
        /// </summary>
        private static string GetIconDisplayName(WayfinderIconEntry entry)
        {
            if (entry == null)
            {
                return "Unknown icon";
            }

            string label = CleanIconName(entry);
            string suffix = entry.IsTrophy ? " [Trophy]" : string.Empty;
            return label + suffix;
        }

        /// <summary>
        /// Picks a readable name: the localized raw name, else the prefab name, else the key, else
        /// "Wayfinder Pin". A leading "Trophy" is then cut and underscores become spaces.
        /// "TrophyRed_Wolf" becomes "Red Wolf".
        /// </summary>
        private static string CleanIconName(WayfinderIconEntry entry)
        {
            if (entry == null)
            {
                return "Wayfinder Pin";
            }

            string name = string.Empty;
            try
            {
                if (Localization.instance != null && !string.IsNullOrEmpty(entry.RawName))
                {
                    name = Localization.instance.Localize(entry.RawName);
                }
            }
            catch
            {
            }

            // A localized result that is empty or still starts with "$" is not used, and the
            // prefab name is used instead.
            if (string.IsNullOrEmpty(name) || name.StartsWith("$", StringComparison.Ordinal))
            {
                name = entry.PrefabName;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = entry.Key;
            }

            if (string.IsNullOrEmpty(name))
            {
                return "Wayfinder Pin";
            }

            if (name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("Trophy".Length);
            }

            return name.Replace("_", " ").Trim();
        }

        /// <summary>
        /// Makes a record the editor's target and captures its category and position for later
        /// recovery. Both editors' buffers are reset from it, and the delete arm and edit icon
        /// cache are cleared.
        /// </summary>
        private void Select(CalneMex.Wayfinder.Pins.WayfinderPinRecord record)
        {
            if (record == null)
            {
                return;
            }

            _selectedId = record.id ?? string.Empty;
            _selectedCategory = record.category;
            _selectedPosition = record.Position;
            _renameBuffer = string.IsNullOrEmpty(record.displayName) ? record.subtype : record.displayName;
            // The stored scale is clamped to the slider range, so the slider starts at a value it
            // can show.
            _scaleBuffer = UnityEngine.Mathf.Clamp(record.scale, 0.5f, 2.5f);
            _deleteArmedId = string.Empty;
            _cachedEditIconQuery = null;
            _cachedEditIconCategory = (CalneMex.Wayfinder.Pins.WayfinderPinCategory)(-1);
        }

        /// <summary>
        /// Looks for a record of the selected category within 1.5 units on the X/Z plane of the
        /// remembered position (2.25 is 1.5 squared). A candidate at dx 1, dz 1 gives 2 and
        /// qualifies; among equal distances the later record wins.
        /// </summary>
        private CalneMex.Wayfinder.Pins.WayfinderPinRecord RecoverSelectedRecord()
        {
            IReadOnlyList<CalneMex.Wayfinder.Pins.WayfinderPinRecord> records = _manager.Records;
            if (records == null)
            {
                return null;
            }

            CalneMex.Wayfinder.Pins.WayfinderPinRecord best = null;
            const float maximumRecoveryDistanceSquared = 2.25f;
            float bestDistance = maximumRecoveryDistanceSquared;

            for (int i = 0; i < records.Count; i++)
            {
                CalneMex.Wayfinder.Pins.WayfinderPinRecord candidate = records[i];
                if (candidate == null || candidate.category != _selectedCategory)
                {
                    continue;
                }

                float dx = candidate.Position.x - _selectedPosition.x;
                float dz = candidate.Position.z - _selectedPosition.z;
                float distance = dx * dx + dz * dz;
                if (distance > bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// The two color helpers write through the service and then redraw the map so the tint
        /// shows at once.
        /// </summary>
        private void ApplyColor(string id, UnityEngine.Color color)
        {
            _manager.SetColor(id, color);
            ForceMapRefresh();
        }

        private void ResetColorToDefault(string id)
        {
            _manager.ResetColorToDefault(id);
            ForceMapRefresh();
        }

        /// <summary>
        /// Steps to the next enum value in value order and wraps from the last to the first. If
        /// current is not found, IndexOf gives -1 and the result is the first value.
        /// </summary>
        private static CalneMex.Wayfinder.Pins.WayfinderPinCategory NextCategory(CalneMex.Wayfinder.Pins.WayfinderPinCategory current)
        {
            Array values = Enum.GetValues(typeof(CalneMex.Wayfinder.Pins.WayfinderPinCategory));
            int index = Array.IndexOf(values, current);
            index = (index + 1) % values.Length;
            return (CalneMex.Wayfinder.Pins.WayfinderPinCategory)values.GetValue(index);
        }

        /// <summary>
        /// Steps back with wraparound. If current is not found, (-1-1+n)%n picks the second-to-last
        /// value.
        /// </summary>
        private static CalneMex.Wayfinder.Pins.WayfinderPinCategory PreviousCategory(CalneMex.Wayfinder.Pins.WayfinderPinCategory current)
        {
            Array values = Enum.GetValues(typeof(CalneMex.Wayfinder.Pins.WayfinderPinCategory));
            int index = Array.IndexOf(values, current);
            index = (index - 1 + values.Length) % values.Length;
            return (CalneMex.Wayfinder.Pins.WayfinderPinCategory)values.GetValue(index);
        }

        /// <summary>
        /// The large map counts as open when the private root object read through reflection is
        /// active in the hierarchy. A missing minimap, field or object, or any exception, counts as
        /// closed.
        /// </summary>
        internal static bool IsLargeMapOpen()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                return false;
            }

            try
            {
                if (LargeRootField != null)
                {
                    UnityEngine.GameObject large = LargeRootField.GetValue(minimap) as UnityEngine.GameObject;
                    if (large != null)
                    {
                        return large.activeInHierarchy;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Asks the map layer to redraw pins when it exists; without a map the call does nothing.
        /// </summary>
        private static void ForceMapRefresh()
        {
            if (WayfinderPlugin.Map != null)
            {
                WayfinderPlugin.Map.ForceRefresh();
            }
        }
    }
}
