/*
 * Draws one vertical line-renderer beam above each tracked pin and keeps the set of beams in step
 * with the pin manager's tracked list. Tick rebuilds missing beams, restyles each beam every frame
 * from config and the pin's track slot, then destroys beams whose ids were not seen. When the
 * feature is off or there is no local player or network instance, Tick clears everything. Beams
 * are keyed by pin id with ordinal comparison, and each one owns a GameObject and a Material
 * created for it, which are destroyed together.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using CalneMex.Wayfinder.Core;
using CalneMex.Wayfinder.Management;
using CalneMex.Wayfinder.Pins;
using UnityEngine;

namespace CalneMex.Wayfinder.Tracking
{
    internal sealed class TrackedBeaconController
    {
        /// <summary>
        /// Keeps the Unity objects made for one beam so they can be destroyed together; Material is
        /// held separately because a material made with new is not destroyed along with its
        /// GameObject.
        /// </summary>
        private sealed class Beam
        {
            internal GameObject GameObject;
            internal LineRenderer Line;
            internal Material Material;
        }

        private readonly ManualLogSource _log;
        private readonly WayfinderConfig _config;
        private readonly WayfinderPinManagementService _manager;
        private readonly Dictionary<string, Beam> _beams = new Dictionary<string, Beam>(System.StringComparer.Ordinal);

        internal TrackedBeaconController(
            ManualLogSource log,
            WayfinderConfig config,
            WayfinderPinManagementService manager)
        {
            _log = log;
            _config = config;
            _manager = manager;
        }

        internal void Tick()
        {
            if (!_config.Enabled.Value ||
                !_config.BeaconEnabled.Value ||
                Player.m_localPlayer == null ||
                ZNet.instance == null)
            {
                Clear();
                return;
            }

            List<WayfinderPinRecord> tracked = _manager.GetTrackedPins();
            HashSet<string> seen = new HashSet<string>(System.StringComparer.Ordinal);

            for (int i = 0; i < tracked.Count; i++)
            {
                WayfinderPinRecord record = tracked[i];
                if (record == null || string.IsNullOrEmpty(record.id))
                {
                    continue;
                }

                // The id is marked seen before any rebuild, so an entry whose beam is broken and
                // cannot be recreated keeps its dictionary slot and is retried next tick instead
                // of being swept as stale.
                seen.Add(record.id);

                Beam beam;
                // A beam is rebuilt when it is missing or when its GameObject or LineRenderer
                // reads as null, which Unity's overloaded equality also reports for destroyed
                // objects.
                if (!_beams.TryGetValue(record.id, out beam) ||
                    beam == null ||
                    beam.GameObject == null ||
                    beam.Line == null)
                {
                    beam = CreateBeam(record.id);
                    if (beam == null)
                    {
                        continue;
                    }

                    _beams[record.id] = beam;
                }

                UpdateBeam(beam, record);
            }

            // Stale keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<string> stale = new List<string>();

            foreach (KeyValuePair<string, Beam> pair in _beams)
            {
                if (!seen.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }

            for (int i = 0; i < stale.Count; i++)
            {
                DestroyBeam(_beams[stale[i]]);
                _beams.Remove(stale[i]);
            }
        }

        internal void Clear()
        {
            foreach (Beam beam in _beams.Values)
            {
                DestroyBeam(beam);
            }

            _beams.Clear();
        }

        private Beam CreateBeam(string id)
        {
            // A second built-in shader is tried if the first is not found; with neither, no beam
            // is made and Tick tries again on the next frame.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");

            if (shader == null)
            {
                if (_config.DebugLogging.Value)
                {
                    _log.LogWarning("Tracked beacon could not find a transparent Unity shader.");
                }

                return null;
            }

            GameObject host = new GameObject("Wayfinder Tracked Beacon " + id);
            LineRenderer line = host.AddComponent<LineRenderer>();

            Material material = new Material(shader);
            material.name = "Wayfinder Tracked Beacon Material";
            material.renderQueue = 4000;

            line.material = material;
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.loop = false;
            line.numCapVertices = 4;
            line.textureMode = LineTextureMode.Stretch;
            // View alignment turns the flat strip to face the camera, so the beam keeps its width
            // from any viewing angle.
            line.alignment = LineAlignment.View;
            line.receiveShadows = false;

            return new Beam
            {
                GameObject = host,
                Line = line,
                Material = material
            };
        }

        private void UpdateBeam(Beam beam, WayfinderPinRecord record)
        {
            if (beam == null ||
                beam.Line == null ||
                record == null)
            {
                return;
            }

            // Alpha is the base beacon opacity, multiplied by the last-known opacity for
            // last-known vehicles; for example 0.8 and 0.5 give 0.4.
            float alpha = Mathf.Clamp01(_config.BeaconOpacity.Value);
            bool lastKnownVehicle = WayfinderDynamicState.IsLastKnownVehicle(record);

            if (lastKnownVehicle)
            {
                alpha *= Mathf.Clamp01(_config.LastKnownVehicleOpacity.Value);
            }

            // Width and height have floors of 0.08 and 5 units whatever the config says;
            // last-known vehicles then get 82% of the width, so the 0.08 floor becomes about
            // 0.066.
            float width = Mathf.Max(0.08f, _config.BeaconWidth.Value);
            float height = Mathf.Max(5.0f, _config.BeaconHeight.Value);

            if (lastKnownVehicle)
            {
                width *= 0.82f;
            }

            Color color = TrackedColorPalette.GetColor(record.trackSlot, alpha);
            // The top end uses 15% of the base alpha, so the beam fades upward; a base alpha of
            // 0.4 gives 0.06 at the tip.
            Color faded = TrackedColorPalette.GetColor(record.trackSlot, alpha * 0.15f);

            beam.Line.startWidth = width;
            beam.Line.endWidth = width * 0.55f;

            beam.Line.startColor = color;
            beam.Line.endColor = faded;

            // The beam starts half a unit above the pin and ends height units above it, in world
            // space.
            beam.Line.SetPosition(0, record.Position + Vector3.up * 0.5f);
            beam.Line.SetPosition(1, record.Position + Vector3.up * height);

            if (beam.Material != null)
            {
                beam.Material.color = color;
            }
        }

        private static void DestroyBeam(Beam beam)
        {
            if (beam == null)
            {
                return;
            }

            if (beam.GameObject != null)
            {
                Object.Destroy(beam.GameObject);
            }

            if (beam.Material != null)
            {
                Object.Destroy(beam.Material);
            }
        }
    }
}
