/*
 * Draws a horizontal compass strip at the top of the screen with IMGUI, showing bearing ticks,
 * cardinal letter art and a marker for each tracked pin from the pin management service. Draw is
 * the entry point and must run inside an OnGUI pass. It lazily builds label styles and loads raw
 * RGBA textures from embedded resources, then draws the frame, ticks, center guide and markers in
 * that order, so later layers sit over earlier ones. Every horizontal position comes from the
 * camera's flattened heading: a bearing becomes a signed angle from the heading and is scaled
 * across the frame by half the configured arc. Marker placement, the stacking inset for
 * edge-clamped markers and the choice of which overlapping marker keeps its labels all use the
 * same distance-then-slot priority, so those helpers must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Icons;
using CalneMex.Wayfinder.Management;
using CalneMex.Wayfinder.Pins;
using CalneMex.Wayfinder.Tracking;
using UnityEngine;

namespace CalneMex.Wayfinder.HUD
{
    /// <summary>
    /// Keeps no per-frame state beyond cached textures and styles; all layout is recomputed on
    /// every Draw call from config values and the screen size.
    /// </summary>
    internal sealed class WayfinderCompassHUD
    {
        /// <summary>
        /// Reflection handle to the minimap's private large-map root object; IsLargeMapOpen treats
        /// a null handle, like any failure reading it, as the map being closed.
        /// </summary>
        private static readonly FieldInfo LargeRootField = AccessTools.Field(typeof(Minimap), "m_largeRoot");

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinManagementService _manager;
        private readonly RuntimeIconRegistry _icons;

        /// <summary>
        /// Lazily loaded by EnsureArt. Each stays null if its resource is missing, short or fails
        /// to load; the draw code then skips that piece and EnsureArt tries again on the next
        /// frame.
        /// </summary>
        private Texture2D _frameTexture;
        private Texture2D _trackAccentTexture;
        private Texture2D _cardNTexture;
        private Texture2D _cardETexture;
        private Texture2D _cardSTexture;
        private Texture2D _cardWTexture;

        /// <summary>
        /// Built once by EnsureStyles from the current GUI skin; only _distanceStyle is checked, so
        /// both are always created together.
        /// </summary>
        private GUIStyle _distanceStyle;
        private GUIStyle _nameStyle;

        internal WayfinderCompassHUD(
            ManualLogSource log,
            WayfinderConfig config,
            WayfinderPinManagementService manager,
            RuntimeIconRegistry icons)
        {
            _log = log;
            _config = config;
            _manager = manager;
            _icons = icons;
        }

        /// <summary>
        /// Renders the compass for one frame. It returns with nothing drawn when the feature or the
        /// compass is disabled, when there is no local player or network instance, or when the
        /// large map is open. It also returns when there is neither a tracked pin nor cardinals to
        /// show.
        /// </summary>
        internal void Draw()
        {
            if (!_config.Enabled.Value
                || !_config.CompassEnabled.Value
                || Player.m_localPlayer == null
                || ZNet.instance == null
                || IsLargeMapOpen())
            {
                return;
            }

            // This list is sorted in place later during drawing, so its order can change with the
            // player's position.
            var tracked = _manager.GetTrackedPins();
            var showCardinals = _config.CompassShowCardinals.Value;
            if (tracked.Count == 0 && !showCardinals)
            {
                return;
            }

            // Both calls do nothing after the first success; they need the OnGUI context because
            // EnsureStyles reads GUI.skin.
            EnsureStyles();
            EnsureArt();

            // Width is the configured value, floored at 360 and capped at the screen width minus
            // 16 pixels per side; on a screen narrower than 392 pixels the cap itself becomes 360.
            // Example: a setting of 1000 on a 1920-wide screen gives 1000, centered with left =
            // 460.
            var width = Mathf.Min(
                Mathf.Max(360f, _config.CompassWidth.Value),
                Mathf.Max(360f, Screen.width - 32f));
            var top = Mathf.Max(0f, _config.CompassTopOffset.Value);
            var left = (Screen.width - width) * 0.5f;

            // The HQ frame art is 2059x155, a 13.278:1 aspect. Derive height
            // from width and clamp only pathological settings.
            var frameHeight = width * (155f / 2059f);
            // Example: width 1000 gives about 75.3, which is kept; width 600 gives about 45.2,
            // which is raised to 54.
            frameHeight = Mathf.Clamp(frameHeight, 54f, 82f);
            // Vertical extent including the label rows below the frame; taller when names are
            // shown.
            var markerBaseHeight = frameHeight + (_config.CompassShowNames.Value ? 30f : 16f);

            var centerX = left + width * 0.5f;
            // The configured arc is limited to 60 to 360 degrees and halved, so a setting of 180
            // shows bearings up to 90 degrees either side of the heading.
            var halfArc = Mathf.Clamp(_config.CompassArcDegrees.Value, 60f, 360f) * 0.5f;
            // The heading is the bearing of the flattened camera forward, so whenever a main
            // camera exists the strip follows where the view looks rather than where the character
            // faces.
            var heading = BearingFromDirection(GetViewForward());

            // GUI.depth and GUI.color are shared IMGUI state; they are saved here and restored in
            // finally, so other OnGUI drawers see them unchanged even when drawing throws.
            var oldDepth = GUI.depth;
            var oldColor = GUI.color;

            try
            {
                // A lower IMGUI depth draws in front, so this lifts the compass above GUI drawn at
                // higher depths.
                GUI.depth = -900;

                // Order matters: frame first, then ticks and letters, then the center guide, and
                // markers last so they sit on top.
                DrawFrame(left, top, width, frameHeight);

                if (showCardinals)
                {
                    DrawBearingTicks(left, top, width, frameHeight, heading, halfArc);
                }

                DrawCenterGuide(centerX, top, frameHeight);
                DrawTrackedMarkers(tracked, left, top, width, frameHeight, markerBaseHeight, heading, halfArc);
            }
            catch (Exception ex)
            {
                // Failures are swallowed so one bad frame cannot break the GUI loop; they are
                // logged only when debug logging is on.
                if (_config.DebugLogging.Value)
                {
                    _log.LogWarning("Compass draw failed: " + ex.Message);
                }
            }
            finally
            {
                GUI.color = oldColor;
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Stretches the frame art across the whole compass rectangle. Opacity only scales alpha
        /// between 0.78 and 1.0: a configured opacity of 0 still draws at 0.78, and 1 draws fully
        /// opaque.
        /// </summary>
        private void DrawFrame(float left, float top, float width, float frameHeight)
        {
            var alpha = Mathf.Clamp01(_config.CompassOpacity.Value);

            if (_frameTexture != null)
            {
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.78f + alpha * 0.22f));
                GUI.DrawTexture(new Rect(left, top, width, frameHeight), _frameTexture, ScaleMode.StretchToFill, true);
            }
        }

        /// <summary>
        /// Draws a tick every 15 degrees that falls inside the visible arc. Multiples of 90 get
        /// taller, warmer ticks and multiples of 45 get medium ticks. Cardinal letter art is drawn
        /// above each multiple of 90.
        /// </summary>
        private void DrawBearingTicks(
            float left,
            float top,
            float width,
            float frameHeight,
            float heading,
            float halfArc)
        {
            // Ticks use their own inset and map the arc left to right over the remaining width, 0
            // at the left inner edge and 1 at the right. Example: width 1000 gives a 72 margin (85
            // clamped) and an inner width of 856.
            var innerMargin = Mathf.Clamp(width * 0.085f, 34f, 72f);
            var innerWidth = width - innerMargin * 2f;
            var tickY = top + frameHeight * 0.33f;

            for (var bearing = 0; bearing < 360; bearing += 15)
            {
                // Signed shortest angle from the heading to this bearing, in -180..180, so
                // wrap-around at zero works: heading 350 and bearing 0 give +10.
                var delta = Mathf.DeltaAngle(heading, bearing);
                if (Mathf.Abs(delta) > halfArc)
                {
                    continue;
                }

                // Example: heading 10, halfArc 90 and bearing 0 give delta -10 and normalized
                // 80/180 ≈ 0.444, so the 0-degree tick lands 0.444 of the way across the inner
                // width.
                var normalized = (delta + halfArc) / (halfArc * 2f);
                var x = left + innerMargin + normalized * innerWidth;
                var isPrimary = bearing % 90 == 0;
                var isSecondary = bearing % 45 == 0;
                var tickHeight = isPrimary ? 8f : (isSecondary ? 5f : 3f);

                GUI.color = isPrimary
                    ? new Color(0.79f, 0.67f, 0.43f, 0.82f)
                    : new Color(0.64f, 0.62f, 0.57f, isSecondary ? 0.50f : 0.27f);

                // Rounding x keeps the 1- or 2-pixel tick on whole pixels.
                GUI.DrawTexture(
                    new Rect(Mathf.Round(x), tickY - tickHeight * 0.5f, isPrimary ? 2f : 1f, tickHeight),
                    Texture2D.whiteTexture);

                if (isPrimary)
                {
                    // Only multiples of 90 reach here, so this yields one of the four letter
                    // textures; a texture that failed to load leaves just the tick.
                    var texture = GetCardinalTexture(bearing);
                    if (texture == null)
                    {
                        continue;
                    }

                    // Letters scale with the frame height within 26 to 36 pixels and are raised by
                    // about a fifth of their size above the frame top, clamped so they never start
                    // above the screen edge.
                    var letterSize = Mathf.Clamp(frameHeight * 0.44f, 26f, 36f);
                    var letterX = Mathf.Round(x - letterSize * 0.5f);
                    var letterY = Mathf.Max(0f, Mathf.Round(top - letterSize * 0.22f));

                    // White, so the letter art shows in its own colors.
                    GUI.color = Color.white;
                    GUI.DrawTexture(
                        new Rect(letterX, letterY, letterSize, letterSize),
                        texture,
                        ScaleMode.ScaleToFit,
                        true);
                }
            }
        }

        /// <summary>
        /// Wraps the bearing into 0..360 and rounds it before matching, so negative or 360-plus
        /// values also work; anything that is not a multiple of 90 returns null.
        /// </summary>
        private Texture2D GetCardinalTexture(int bearing)
        {
            switch (Mathf.RoundToInt(Mathf.Repeat(bearing, 360f)))
            {
                case 0:
                    return _cardNTexture;
                case 90:
                    return _cardETexture;
                case 180:
                    return _cardSTexture;
                case 270:
                    return _cardWTexture;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Draws a 2-pixel vertical bar at the strip's center to mark the current heading.
        /// </summary>
        private void DrawCenterGuide(float centerX, float top, float frameHeight)
        {
            GUI.color = new Color(0.32f, 0.78f, 0.92f, 0.76f);
            GUI.DrawTexture(
                new Rect(centerX - 1f, top + frameHeight * 0.27f, 2f, frameHeight * 0.18f),
                Texture2D.whiteTexture);
        }

        /// <summary>
        /// Draws one icon, a colored slot accent and optional distance and name labels per tracked
        /// pin. Pins outside the arc are skipped unless edge clamping is enabled, in which case
        /// they are pinned to the nearer side. Distances are horizontal only and ignore height.
        /// </summary>
        private void DrawTrackedMarkers(
            List<WayfinderPinRecord> tracked,
            float left,
            float top,
            float width,
            float frameHeight,
            float totalHeight,
            float heading,
            float halfArc)
        {
            if (tracked == null || tracked.Count == 0)
            {
                return;
            }

            var playerPosition = Player.m_localPlayer.transform.position;

            var showDistance = _config.CompassShowDistance.Value;
            var showNames = _config.CompassShowNames.Value;
            var clampOffscreen = _config.CompassClampOffscreenTracked.Value;
            var showVerticalDifference = _config.WaypointShowVerticalDifference.Value;

            // Sorts the list in place, farthest first, so the nearest marker is drawn last and
            // ends up on top. Within 0.5 m the higher slot comes first, so the lower slot draws on
            // top, matching HasTrackingPriority. Null entries sort to the front and are skipped
            // below.
            tracked.Sort(delegate(WayfinderPinRecord a, WayfinderPinRecord b)
            {
                if (ReferenceEquals(a, b))
                {
                    return 0;
                }
                if (a == null)
                {
                    return -1;
                }
                if (b == null)
                {
                    return 1;
                }

                var aDelta = a.Position - playerPosition;
                var bDelta = b.Position - playerPosition;
                var aDistance = Mathf.Sqrt(aDelta.x * aDelta.x + aDelta.z * aDelta.z);
                var bDistance = Mathf.Sqrt(bDelta.x * bDelta.x + bDelta.z * bDelta.z);

                if (Mathf.Abs(aDistance - bDistance) <= 0.5f)
                {
                    return b.trackSlot.CompareTo(a.trackSlot);
                }

                return bDistance.CompareTo(aDistance);
            });

            for (var index = 0; index < tracked.Count; index++)
            {
                var record = tracked[index];
                // Entries that are null or no longer flagged as tracked are skipped even though
                // they came from the tracked list.
                if (record == null || !record.tracked)
                {
                    continue;
                }

                var delta = record.Position - playerPosition;
                var distance = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);

                var horizontal = new Vector3(delta.x, 0f, delta.z);
                // A pin directly above or below the player has no horizontal direction; using the
                // view forward puts it at the center of the strip instead of at bearing 0.
                if (horizontal.sqrMagnitude < 0.0001f)
                {
                    horizontal = GetViewForward();
                }

                var bearing = BearingFromDirection(horizontal);
                var signed = Mathf.DeltaAngle(heading, bearing);
                var isOffscreen = Mathf.Abs(signed) > halfArc;

                if (isOffscreen && !clampOffscreen)
                {
                    continue;
                }

                // Onscreen pins map to -1..1 across the arc; offscreen pins snap to -1 or 1 by the
                // sign of the shorter turn toward them.
                var normalized = isOffscreen
                    ? (signed < 0f ? -1f : 1f)
                    : Mathf.Clamp(signed / halfArc, -1f, 1f);

                // Markers use a slightly larger margin than the ticks and are placed outward from
                // the center. Example: width 1000 gives margin 78 and half-width 422, so
                // normalized 0.5 puts the marker 211 pixels right of center.
                var innerMargin = Mathf.Clamp(width * 0.095f, 38f, 78f);
                var innerWidth = width * 0.5f - innerMargin;
                var markerX = left + width * 0.5f + normalized * innerWidth;
                var markerSize = isOffscreen
                    ? Mathf.Clamp(frameHeight * 0.40f, 24f, 32f)
                    : Mathf.Clamp(frameHeight * 0.46f, 27f, 36f);

                if (isOffscreen && clampOffscreen)
                {
                    // Moves clamped markers inward by 7 pixels per higher-priority pin on the same
                    // edge, so stacked edge markers fan out instead of covering each other.
                    var inset = GetOffscreenStackInsetPixels(
                        tracked,
                        record,
                        playerPosition,
                        heading,
                        halfArc,
                        normalized);

                    markerX += normalized < 0f ? inset : -inset;
                }

                // Onscreen markers fade from full alpha at the center to 0.82 at the arc edges;
                // offscreen markers use a flat 0.70.
                var closenessAlpha = Mathf.Clamp01(Mathf.Abs(normalized));
                var alpha = isOffscreen
                    ? 0.70f
                    : Mathf.Lerp(1f, 0.82f, closenessAlpha);

                var isLastKnownVehicle = WayfinderDynamicState.IsLastKnownVehicle(record);
                if (isLastKnownVehicle)
                {
                    // Scale the marker alpha by the configurable last-known
                    // multiplier so the player reads it as "stale".
                    alpha *= Mathf.Clamp01(_config.LastKnownVehicleOpacity.Value);
                }

                // The accent and the distance label share the slot's palette color so the player
                // can match them, while the icon keeps its own colors and is tinted only by alpha.
                var color = TrackedColorPalette.GetColor(record.trackSlot, alpha);

                var iconSprite = ResolveRecordIcon(record);
                // The icon is centered on markerX near the top of the frame; with no resolvable
                // sprite, only the accent and labels are drawn.
                var iconX = markerX - markerSize * 0.5f;
                var iconY = top + frameHeight * 0.08f;

                if (iconSprite != null)
                {
                    DrawSprite(new Rect(iconX, iconY, markerSize, markerSize), iconSprite, new Color(1f, 1f, 1f, alpha));
                }

                if (_trackAccentTexture != null)
                {
                    var accentWidth = isOffscreen ? 15f : 19f;
                    // Keeps the accent art's 32:22 proportion; it sits just under the icon and
                    // overlaps it by one pixel.
                    var accentHeight = accentWidth * (22f / 32f);
                    var accentX = markerX - accentWidth * 0.5f;
                    var accentY = iconY + markerSize - 1f;

                    GUI.color = color;
                    GUI.DrawTexture(
                        new Rect(accentX, accentY, accentWidth, accentHeight),
                        _trackAccentTexture,
                        ScaleMode.ScaleToFit,
                        true);
                }

                // True when a higher-priority pin's marker lies within 40 pixels of this one. This
                // pin then keeps its icon and accent but drops both text labels, so they do not
                // pile onto the other pin's labels.
                var preferredDistanceMarkerOwner = HasPreferredTrackedMarkerOverlap(
                    tracked,
                    record,
                    playerPosition,
                    left,
                    width,
                    heading,
                    halfArc,
                    clampOffscreen,
                    markerX,
                    distance);

                var compositeText = string.Empty;
                if (showDistance && !preferredDistanceMarkerOwner)
                {
                    // Last-known: a leading "~" marks a stale vehicle position.
                    compositeText = (isLastKnownVehicle ? "~" : string.Empty)
                        + Mathf.RoundToInt(distance) + "m";
                }

                // The height difference is appended only from 8 m up or down. Example: delta.y
                // 12.4 adds " +12"; -9.6 rounds to -10 and adds " -10", the minus coming from the
                // number itself. With distance hidden, this can be the only text.
                if (!preferredDistanceMarkerOwner && showVerticalDifference && Mathf.Abs(delta.y) >= 8f)
                {
                    var vertical = Mathf.RoundToInt(delta.y);
                    compositeText += (vertical >= 0 ? " +" : " ") + vertical;
                }

                if (!string.IsNullOrEmpty(compositeText))
                {
                    // The 104-pixel label is centered on the marker but clamped to stay 4 pixels
                    // inside the strip's edges.
                    var distanceWidth = 104f;
                    var distanceX = Mathf.Clamp(markerX - distanceWidth * 0.5f, left + 4f, left + width - distanceWidth - 4f);
                    // Slots are zero-based, so slot 0 shows as T1; offscreen labels get an arrow
                    // on the side where the pin lies.
                    var label = "T" + (record.trackSlot + 1) + "  " + compositeText;
                    if (isOffscreen)
                    {
                        label = normalized < 0f ? "‹ " + label : label + " ›";
                    }

                    DrawShadowLabel(
                        new Rect(
                            distanceX,
                            top + frameHeight * 0.76f,
                            distanceWidth,
                            18f),
                        label,
                        _distanceStyle,
                        color);
                }

                if (showNames && !preferredDistanceMarkerOwner)
                {
                    var name = GetRecordName(record);

                    if (isLastKnownVehicle)
                    {
                        name += " (last known)";
                    }

                    // Names longer than 32 characters are cut to 31 plus an ellipsis, giving 34
                    // characters; the last-known suffix counts toward the limit.
                    if (name.Length > 32)
                    {
                        name = name.Substring(0, 31) + "...";
                    }

                    var nameWidth = 166f;
                    // The name sits just below the frame in a muted color that shares the marker's
                    // alpha.
                    DrawShadowLabel(
                        new Rect(
                            Mathf.Clamp(markerX - nameWidth * 0.5f, left + 4f, left + width - nameWidth - 4f),
                            top + frameHeight + 2f,
                            nameWidth,
                            16f),
                        name,
                        _nameStyle,
                        new Color(0.88f, 0.84f, 0.75f, alpha));
                }
            }
        }

        /// <summary>
        /// Checks every other tracked pin that outranks current under HasTrackingPriority,
        /// recomputes its marker position with TryGetTrackedMarkerX, and returns true on the first
        /// one within 40 pixels. Pins hidden outside the arc have no position and are ignored. With
        /// one entry or none there is nothing to compare, so it returns false.
        /// </summary>
        private bool HasPreferredTrackedMarkerOverlap(
            List<WayfinderPinRecord> tracked,
            WayfinderPinRecord current,
            Vector3 playerPosition,
            float left,
            float width,
            float heading,
            float halfArc,
            bool clampOffscreen,
            float currentMarkerX,
            float currentDistance)
        {
            if (tracked == null || current == null || tracked.Count <= 1)
            {
                return false;
            }

            const float overlapPixels = 40f;
            for (var index = 0; index < tracked.Count; index++)
            {
                var candidate = tracked[index];
                if (candidate == null || ReferenceEquals(candidate, current) || !candidate.tracked)
                {
                    continue;
                }

                var candidateDelta = candidate.Position - playerPosition;
                var candidateDistance = Mathf.Sqrt(candidateDelta.x * candidateDelta.x + candidateDelta.z * candidateDelta.z);
                if (!HasTrackingPriority(candidate, candidateDistance, current, currentDistance))
                {
                    continue;
                }

                float candidateMarkerX;
                if (!TryGetTrackedMarkerX(
                        tracked,
                        candidate,
                        playerPosition,
                        left,
                        width,
                        heading,
                        halfArc,
                        clampOffscreen,
                        out candidateMarkerX))
                {
                    continue;
                }

                if (Mathf.Abs(candidateMarkerX - currentMarkerX) <= overlapPixels)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts the tracked pins that outrank current and are also outside the arc on the same
        /// side, and returns 7 pixels per such pin, capped at 28. Example: three such pins give 21
        /// and five give 28. Only higher-priority pins count, so the top pin on an edge stays at
        /// the edge and each lower one steps inward.
        /// </summary>
        private float GetOffscreenStackInsetPixels(
            List<WayfinderPinRecord> tracked,
            WayfinderPinRecord current,
            Vector3 playerPosition,
            float heading,
            float halfArc,
            float currentNormalized)
        {
            if (tracked == null || current == null || tracked.Count <= 1)
            {
                return 0f;
            }

            var currentDelta = current.Position - playerPosition;
            var currentDistance = Mathf.Sqrt(currentDelta.x * currentDelta.x + currentDelta.z * currentDelta.z);

            var sameEdgeOffscreen = 0;
            for (var index = 0; index < tracked.Count; index++)
            {
                var other = tracked[index];
                if (other == null || ReferenceEquals(other, current) || !other.tracked)
                {
                    continue;
                }

                var otherDelta = other.Position - playerPosition;
                var otherDistance = Mathf.Sqrt(otherDelta.x * otherDelta.x + otherDelta.z * otherDelta.z);
                if (!HasTrackingPriority(other, otherDistance, current, currentDistance))
                {
                    continue;
                }

                var horizontal = new Vector3(otherDelta.x, 0f, otherDelta.z);
                if (horizontal.sqrMagnitude < 0.0001f)
                {
                    horizontal = GetViewForward();
                }

                var bearing = BearingFromDirection(horizontal);
                var signed = Mathf.DeltaAngle(heading, bearing);
                // Pins inside the arc are not stacked at an edge, so they do not count.
                if (Mathf.Abs(signed) <= halfArc)
                {
                    continue;
                }

                var otherNormalized = signed < 0f ? -1f : 1f;
                var otherOnNegativeEdge = otherNormalized < 0f;
                var currentOnNegativeEdge = currentNormalized < 0f;
                // Both callers pass currentNormalized only for offscreen markers, so it is already
                // -1 or 1 and its sign alone picks the edge.
                if (otherOnNegativeEdge == currentOnNegativeEdge)
                {
                    sameEdgeOffscreen++;
                }
            }

            return Mathf.Min(28f, sameEdgeOffscreen * 7f);
        }

        /// <summary>
        /// Repeats the marker X computation from DrawTrackedMarkers, including the edge stacking
        /// inset, for a pin other than the one being drawn. The two must stay identical, or overlap
        /// checks will compare against positions where markers are not actually drawn. Returns
        /// false when the pin is offscreen and clamping is off.
        /// </summary>
        private bool TryGetTrackedMarkerX(
            List<WayfinderPinRecord> tracked,
            WayfinderPinRecord record,
            Vector3 playerPosition,
            float left,
            float width,
            float heading,
            float halfArc,
            bool clampOffscreen,
            out float markerX)
        {
            markerX = 0f;
            if (record == null)
            {
                return false;
            }

            var delta = record.Position - playerPosition;
            var horizontal = new Vector3(delta.x, 0f, delta.z);
            if (horizontal.sqrMagnitude < 0.0001f)
            {
                horizontal = GetViewForward();
            }

            var bearing = BearingFromDirection(horizontal);
            var signed = Mathf.DeltaAngle(heading, bearing);
            var isOffscreen = Mathf.Abs(signed) > halfArc;
            if (isOffscreen && !clampOffscreen)
            {
                return false;
            }

            var normalized = isOffscreen
                ? (signed < 0f ? -1f : 1f)
                : Mathf.Clamp(signed / halfArc, -1f, 1f);

            var innerMargin = Mathf.Clamp(width * 0.095f, 38f, 78f);
            var innerWidth = width * 0.5f - innerMargin;
            markerX = left + width * 0.5f + normalized * innerWidth;

            if (isOffscreen && clampOffscreen)
            {
                var inset = GetOffscreenStackInsetPixels(tracked, record, playerPosition, heading, halfArc, normalized);
                markerX += normalized < 0f ? inset : -inset;
            }

            return true;
        }

        /// <summary>
        /// Decides which of two pins wins: the one closer by more than 0.5 m, or the lower track
        /// slot on a near-tie. Example: 99.0 against 100.0 has priority since 99.0 &lt; 99.5; 100.2
        /// against 100.5 is a tie decided by slot. Equal slots within tolerance give neither
        /// priority.
        /// </summary>
        private static bool HasTrackingPriority(
            WayfinderPinRecord candidate,
            float candidateDistance,
            WayfinderPinRecord current,
            float currentDistance)
        {
            if (candidate == null || current == null)
            {
                return false;
            }

            const float sharedDistanceTolerance = 0.5f;
            if (candidateDistance < currentDistance - sharedDistanceTolerance)
            {
                return true;
            }

            return Mathf.Abs(candidateDistance - currentDistance) <= sharedDistanceTolerance
                && candidate.trackSlot < current.trackSlot;
        }

        /// <summary>
        /// Looks up an icon sprite in three steps: the key from WayfinderIconPolicy, then the
        /// record's own iconKey, then a per-category default key. Returns null when none is
        /// registered or there is no registry.
        /// </summary>
        private Sprite ResolveRecordIcon(WayfinderPinRecord record)
        {
            if (record == null || _icons == null)
            {
                return null;
            }

            var effectiveKey = WayfinderIconPolicy.GetEffectiveIconKey(record);
            Sprite sprite;

            if (!string.IsNullOrEmpty(effectiveKey) && _icons.TryGet(effectiveKey, out sprite))
            {
                return sprite;
            }

            if (!string.IsNullOrEmpty(record.iconKey) && _icons.TryGet(record.iconKey, out sprite))
            {
                return sprite;
            }

            string fallbackKey;

            // Some categories share a default: Boss uses the creature icon, and PointOfInterest
            // and Base share the structure icon; any other category gets the custom icon.
            switch (record.category)
            {
                case WayfinderPinCategory.Resource:
                    fallbackKey = "wayfinder:resource";
                    break;
                case WayfinderPinCategory.Creature:
                    fallbackKey = "wayfinder:creature";
                    break;
                case WayfinderPinCategory.Boss:
                    fallbackKey = "wayfinder:creature";
                    break;
                case WayfinderPinCategory.Dungeon:
                    fallbackKey = "wayfinder:dungeon";
                    break;
                case WayfinderPinCategory.Spawner:
                    fallbackKey = "wayfinder:spawner";
                    break;
                case WayfinderPinCategory.Habitat:
                    fallbackKey = "wayfinder:habitat";
                    break;
                case WayfinderPinCategory.Sighting:
                    fallbackKey = "wayfinder:sighting";
                    break;
                case WayfinderPinCategory.Vehicle:
                    fallbackKey = "wayfinder:vehicle";
                    break;
                case WayfinderPinCategory.Trader:
                    fallbackKey = "wayfinder:trader";
                    break;
                case WayfinderPinCategory.Portal:
                    fallbackKey = "wayfinder:portal";
                    break;
                case WayfinderPinCategory.Outpost:
                    fallbackKey = "wayfinder:outpost";
                    break;
                case WayfinderPinCategory.Farm:
                    fallbackKey = "wayfinder:farm";
                    break;
                case WayfinderPinCategory.Dock:
                    fallbackKey = "wayfinder:dock";
                    break;
                case WayfinderPinCategory.Road:
                    fallbackKey = "wayfinder:road";
                    break;
                case WayfinderPinCategory.Bridge:
                    fallbackKey = "wayfinder:bridge";
                    break;
                case WayfinderPinCategory.Camp:
                    fallbackKey = "wayfinder:camp";
                    break;
                case WayfinderPinCategory.Storage:
                    fallbackKey = "wayfinder:storage";
                    break;
                case WayfinderPinCategory.Danger:
                    fallbackKey = "wayfinder:danger";
                    break;
                case WayfinderPinCategory.PointOfInterest:
                case WayfinderPinCategory.Base:
                    fallbackKey = "wayfinder:structure";
                    break;
                default:
                    fallbackKey = "wayfinder:custom";
                    break;
            }

            return _icons.TryGet(fallbackKey, out sprite) ? sprite : null;
        }

        /// <summary>
        /// Draws only the sprite's own region of its texture, which matters when the sprite is
        /// packed into an atlas; the UV rectangle is the sprite rectangle divided by the texture
        /// size. If that throws, it falls back to drawing the whole texture scaled to fit.
        /// </summary>
        private static void DrawSprite(Rect rect, Sprite sprite, Color color)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            var oldColor = GUI.color;
            GUI.color = color;

            try
            {
                var textureRect = sprite.textureRect;
                var texture = sprite.texture;
                var uv = new Rect(
                    textureRect.x / texture.width,
                    textureRect.y / texture.height,
                    textureRect.width / texture.width,
                    textureRect.height / texture.height);

                GUI.DrawTextureWithTexCoords(rect, texture, uv, true);
            }
            catch
            {
                GUI.DrawTexture(rect, sprite.texture, ScaleMode.ScaleToFit, true);
            }

            GUI.color = oldColor;
        }

        /// <summary>
        /// Both styles center and clip their text, so labels stay within the rectangles computed in
        /// DrawTrackedMarkers.
        /// </summary>
        private void EnsureStyles()
        {
            if (_distanceStyle != null)
            {
                return;
            }

            _distanceStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip
            };

            _nameStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 10,
                fontStyle = FontStyle.Normal,
                clipping = TextClipping.Clip
            };
        }

        /// <summary>
        /// Loads each texture only while its field is still null, so after success this costs six
        /// null checks per frame. The sizes passed must match the resources exactly, since
        /// LoadEmbeddedRgba rejects any other byte count.
        /// </summary>
        private void EnsureArt()
        {
            if (_frameTexture == null)
            {
                _frameTexture = LoadEmbeddedRgba(
                    "CalneMex.Wayfinder.Assets.wayfinder_compass_hq_frame_v3.rgba",
                    2059,
                    155,
                    "Wayfinder HQ Compass Frame V3");
            }

            if (_trackAccentTexture == null)
            {
                _trackAccentTexture = LoadEmbeddedRgba(
                    "CalneMex.Wayfinder.Assets.wayfinder_compass_hq_track_accent.rgba",
                    32,
                    22,
                    "Wayfinder HQ Track Accent");
            }

            if (_cardNTexture == null)
            {
                _cardNTexture = LoadEmbeddedRgba(
                    "CalneMex.Wayfinder.Assets.wayfinder_compass_hq_card_N.rgba",
                    112,
                    112,
                    "Wayfinder HQ Cardinal N");
            }

            if (_cardETexture == null)
            {
                _cardETexture = LoadEmbeddedRgba(
                    "CalneMex.Wayfinder.Assets.wayfinder_compass_hq_card_E.rgba",
                    112,
                    112,
                    "Wayfinder HQ Cardinal E");
            }

            if (_cardSTexture == null)
            {
                _cardSTexture = LoadEmbeddedRgba(
                    "CalneMex.Wayfinder.Assets.wayfinder_compass_hq_card_S.rgba",
                    112,
                    112,
                    "Wayfinder HQ Cardinal S");
            }

            if (_cardWTexture == null)
            {
                _cardWTexture = LoadEmbeddedRgba(
                    "CalneMex.Wayfinder.Assets.wayfinder_compass_hq_card_W.rgba",
                    112,
                    112,
                    "Wayfinder HQ Cardinal W");
            }
        }

        /// <summary>
        /// Builds a texture from a headerless resource holding width×height pixels of 4 bytes each,
        /// in R, G, B, A order. Returns null, logging when debug is on, when the resource is
        /// absent, shorter than expected, or reading throws.
        /// </summary>
        private Texture2D LoadEmbeddedRgba(string resourceName, int width, int height, string textureName)
        {
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        if (_config.DebugLogging.Value)
                        {
                            _log.LogWarning("Missing compass art resource: " + resourceName);
                        }
                        return null;
                    }

                    var expected = width * height * 4;
                    var bytes = new byte[expected];
                    var offset = 0;

                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream ends.
                    while (offset < expected)
                    {
                        var read = stream.Read(bytes, offset, expected - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    if (offset != expected)
                    {
                        if (_config.DebugLogging.Value)
                        {
                            _log.LogWarning("Compass art byte count mismatch for " + resourceName + ": " + offset + "/" + expected);
                        }
                        return null;
                    }

                    // Texture2D rows start at the bottom, so the first row of the resource is
                    // written to the last row of the pixel array to keep the image upright.
                    // Example: with height 155, source row 0 goes to target row 154.
                    var flippedPixels = new Color32[width * height];
                    for (var y = 0; y < height; y++)
                    {
                        var sourceRow = y * width * 4;
                        var targetRow = (height - 1 - y) * width;
                        for (var x = 0; x < width; x++)
                        {
                            var source = sourceRow + x * 4;
                            flippedPixels[targetRow + x] = new Color32(
                                bytes[source],
                                bytes[source + 1],
                                bytes[source + 2],
                                bytes[source + 3]);
                        }
                    }

                    var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    texture.name = textureName;
                    // Clamp stops bilinear filtering from sampling the opposite edge at the
                    // borders. No mipmaps are generated, and Apply uploads the pixels while
                    // keeping the texture readable.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.SetPixels32(flippedPixels);
                    texture.Apply(false, false);

                    return texture;
                }
            }
            catch (Exception ex)
            {
                if (_config.DebugLogging.Value)
                {
                    _log.LogWarning("Failed loading compass art " + resourceName + ": " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Draws the text twice: first in black at nearly the text's alpha, offset one pixel right
        /// and down, then in the given color at the original rectangle. GUI.color is restored
        /// afterwards.
        /// </summary>
        private static void DrawShadowLabel(Rect rect, string text, GUIStyle style, Color color)
        {
            var oldColor = GUI.color;

            GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(color.a * 0.96f));
            var shadowRect = rect;
            shadowRect.x += 1f;
            shadowRect.y += 1f;
            GUI.Label(shadowRect, text, style);

            GUI.color = color;
            GUI.Label(rect, text, style);

            GUI.color = oldColor;
        }

        /// <summary>
        /// Returns a unit horizontal vector for the current view: the main camera's forward with
        /// height removed, else the local player's forward, else world +Z. A camera looking
        /// straight up or down flattens to nearly zero and falls through to the player.
        /// </summary>
        private static Vector3 GetViewForward()
        {
            try
            {
                var camera = Camera.main;
                if (camera != null)
                {
                    var camForward = camera.transform.forward;
                    camForward.y = 0f;
                    if (camForward.sqrMagnitude > 0.0001f)
                    {
                        return camForward.normalized;
                    }
                }
            }
            catch
            {
            }

            if (Player.m_localPlayer != null)
            {
                var playerForward = Player.m_localPlayer.transform.forward;
                playerForward.y = 0f;
                if (playerForward.sqrMagnitude > 0.0001f)
                {
                    return playerForward.normalized;
                }
            }

            return Vector3.forward;
        }

        /// <summary>
        /// Converts a horizontal direction to a bearing in 0..360 degrees, measured from +Z toward
        /// +X: +Z gives 0, +X gives 90 and -X gives 270. A near-zero vector returns 0.
        /// </summary>
        private static float BearingFromDirection(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }

            return Mathf.Repeat(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 360f);
        }

        /// <summary>
        /// Prefers displayName, then subtype, then a generic label; empty strings count as missing.
        /// </summary>
        private static string GetRecordName(WayfinderPinRecord record)
        {
            if (record == null)
            {
                return "Tracked Pin";
            }

            if (!string.IsNullOrEmpty(record.displayName))
            {
                return record.displayName;
            }

            if (!string.IsNullOrEmpty(record.subtype))
            {
                return record.subtype;
            }

            return "Tracked Pin";
        }

        /// <summary>
        /// Reads the minimap's private large-map root through reflection and reports whether it is
        /// active in the hierarchy. No minimap, a missing field, a value that is not a GameObject
        /// or any exception all count as closed.
        /// </summary>
        private static bool IsLargeMapOpen()
        {
            var minimap = Minimap.instance;
            if (minimap == null)
            {
                return false;
            }

            try
            {
                if (LargeRootField != null)
                {
                    var largeRoot = LargeRootField.GetValue(minimap) as GameObject;
                    if (largeRoot != null)
                    {
                        return largeRoot.activeInHierarchy;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
