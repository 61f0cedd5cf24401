/*
 * Finds nearby resource sources around the local player and reports each one found to
 * ResourceDiscovery, spreading the work over several calls so no single call runs past a time
 * budget. BeginScan takes one physics sphere query into a fixed collider buffer, TickBudgeted then
 * walks that buffer with a cursor until the budget runs out, and FinishScan closes the pass and
 * prunes the caches. Each collider is first resolved to a resource component such as Pickable or
 * MineRock. If it has none, the scanner tries to identify a visible ore deposit from object names
 * or material names. The per-scan hash sets stop the same component being reported twice in one
 * pass. The collider caches persist across scans so the parent lookups are not repeated.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using CalneMex.Wayfinder.Core;
using UnityEngine;

namespace CalneMex.Wayfinder.Discovery;

internal sealed class AreaScanner
{
    private readonly ManualLogSource _log;
    private readonly WayfinderConfig _config;
    private readonly ResourceDiscovery _resources;
    private static readonly MethodInfo IsExploredMethod = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
    /// <summary>
    /// Fixed capacity of 4096: the physics query returns at most this many colliders, and any
    /// beyond that are not seen in that pass.
    /// </summary>
    private readonly Collider[] _colliderBuffer = new Collider[4096];
    /// <summary>
    /// Keys have the form "instanceId:prefab", for example "12345:CopperOre", so the same object
    /// can count once for each resource it is matched to.
    /// </summary>
    private readonly HashSet<string> _visualOreObjects = new();
    private readonly HashSet<int> _scanPickables = new();
    private readonly HashSet<int> _scanMineRocks = new();
    private readonly HashSet<int> _scanMineRocks5 = new();
    private readonly HashSet<int> _scanDestroyedDrops = new();
    /// <summary>
    /// Both caches are keyed by collider instance ID and hold expiry times. They are not cleared
    /// between scans; PruneColliderCaches removes stale entries.
    /// </summary>
    private readonly Dictionary<int, ResourceComponentCacheEntry> _resourceColliderCache = new();
    private readonly Dictionary<int, VisualOreCacheEntry> _visualOreCache = new();
    private float _nextScanTime;
    private float _nextColliderCachePrune;
    private bool _scanInProgress;
    private int _scanCursor;
    private int _nearbyColliderCount;
    private Vector3 _scanCenter;
    private float _scanRadius;
    private float _scanRadiusSq;
    private int _scanObserved;
    private int _scanPickableCount;
    private int _scanMineRockCount;
    private int _scanMineRock5Count;
    private int _scanDestroyedDropCount;
    private int _scanVisualOreCount;
    private int _lastProcessedThisSlice;
    private double _lastQueryMs;

    internal AreaScanner(ManualLogSource log, WayfinderConfig config, ResourceDiscovery resources)
    {
        _log = log;
        _config = config;
        _resources = resources;
    }

    /// <summary>
    /// Runs a whole scan in one call when it fits: with a 1000 ms budget the scan almost never
    /// yields.
    /// </summary>
    internal void Tick()
    {
        TickBudgeted(1000.0);
    }

    /// <summary>
    /// Returns true when work is left for a later call, and false when the scanner is idle,
    /// disabled or has just finished a pass. Callers keep calling it each frame, and an in-progress
    /// scan resumes from _scanCursor.
    /// </summary>
    internal bool TickBudgeted(double budgetMs)
    {
        // Turning scanning off, or losing the player, drops any partial pass. The cursor and count
        // are reset, but _nextScanTime is not.
        if (!_config.Enabled.Value || !_config.AreaScanning.Value || Player.m_localPlayer == null)
        {
            ResetActiveScan();
            return false;
        }

        if (!_config.ScanDungeonContents.Value && Player.m_localPlayer.InInterior())
        {
            ResetActiveScan();
            return false;
        }

        long startedAt = DiscoveryWorkBudget.Start();

        if (!_scanInProgress)
        {
            // Between passes, calls return at once until the interval set by BeginScan has passed.
            if (Time.unscaledTime < _nextScanTime) return false;
            BeginScan();
            // The query alone may use up the budget. The pass is then marked in progress, and
            // processing starts on the next call.
            if (DiscoveryWorkBudget.Expired(startedAt, budgetMs)) return true;
        }

        _lastProcessedThisSlice = 0;

        while (_scanCursor < _nearbyColliderCount)
        {
            Collider collider = _colliderBuffer[_scanCursor++];
            _lastProcessedThisSlice++;
            ProcessCollider(collider);

            if (DiscoveryWorkBudget.Expired(startedAt, budgetMs))
                return true;
        }

        // When the budget runs out right after the last collider, FinishScan is left to the next
        // call, which enters with the cursor already at the end.
        if (DiscoveryWorkBudget.Expired(startedAt, budgetMs))
            return true;

        FinishScan();
        return false;
    }

    /// <summary>
    /// When no scan is running, the last pass counts as fully processed, so both numbers show the
    /// collider count.
    /// </summary>
    internal string GetPerfDetail()
    {
        return _scanInProgress
            ? " query=" + _lastQueryMs.ToString("0.00") + "ms processed=" + _scanCursor + "/" + _nearbyColliderCount + " yielded=true"
            : " query=" + _lastQueryMs.ToString("0.00") + "ms processed=" + _nearbyColliderCount + "/" + _nearbyColliderCount + " yielded=false";
    }

    private void BeginScan()
    {
        // The next due time is set when the pass starts, not when it ends, so a long budgeted pass
        // eats into the interval. The interval is at least 1 s: a configured 0.2 gives 1.
        _nextScanTime = Time.unscaledTime + Mathf.Max(1f, _config.AreaScanInterval.Value);
        _scanCenter = Player.m_localPlayer.transform.position;
        // The center and radius are fixed for the whole pass, even if the player moves while it is
        // spread over several frames.
        _scanRadius = WayfinderDiscoveryRadius.GetEffectiveAreaScanRadius(_config);
        _scanRadiusSq = _scanRadius * _scanRadius;
        _scanObserved = 0;
        _scanPickableCount = 0;
        _scanMineRockCount = 0;
        _scanMineRock5Count = 0;
        _scanDestroyedDropCount = 0;
        _scanVisualOreCount = 0;
        _scanPickables.Clear();
        _scanMineRocks.Clear();
        _scanMineRocks5.Clear();
        _scanDestroyedDrops.Clear();
        _visualOreObjects.Clear();

        long queryStarted = DiscoveryWorkBudget.Start();

        // The query includes triggers and every layer. Its result is clamped to the buffer length,
        // which is what the buffer-full warning in FinishScan checks.
        _nearbyColliderCount = Physics.OverlapSphereNonAlloc(
            _scanCenter,
            _scanRadius,
            _colliderBuffer,
            Physics.AllLayers,
            QueryTriggerInteraction.Collide);

        _lastQueryMs = DiscoveryWorkBudget.ElapsedMilliseconds(queryStarted);
        _scanCursor = 0;
        _scanInProgress = true;
    }

    /// <summary>
    /// At most one of the four component fields is set, because of the lookup order in
    /// GetCachedResourceComponents. Each block still checks its own field. Set.Add runs before the
    /// distance and exploration checks, so a component already rejected in this pass is not tested
    /// again for another of its colliders.
    /// </summary>
    private void ProcessCollider(Collider collider)
    {
        if (collider == null)
            return;

        ResourceComponentCacheEntry cache = GetCachedResourceComponents(collider);
        bool hasPickupOrMineResource = false;
        GameObject visibleMineable;
        string resourcePrefab;

        if (cache != null)
        {
            Pickable pickable = cache.Pickable;

            if (pickable != null)
            {
                hasPickupOrMineResource = true;
                int pickableId = pickable.GetInstanceID();
                Vector3 position = pickable.transform.position;

                // The sphere is three-dimensional, but the kept check uses horizontal distance to
                // the component's own position, which can differ from the hit collider's position.
                if (_scanPickables.Add(pickableId) && IsWithinHorizontalRadius(_scanCenter, position, _scanRadiusSq) && MayReveal(position))
                {
                    _resources.ObservePickableFromScan(pickable);
                    _scanObserved++;
                    _scanPickableCount++;
                }
            }

            MineRock mineRock = cache.MineRock;

            if (mineRock != null)
            {
                hasPickupOrMineResource = true;
                int mineRockId = mineRock.GetInstanceID();
                Vector3 position = mineRock.transform.position;

                if (_scanMineRocks.Add(mineRockId) && IsWithinHorizontalRadius(_scanCenter, position, _scanRadiusSq) && MayReveal(position))
                {
                    _resources.ObserveMineRockFromScan(mineRock);
                    _scanObserved++;
                    _scanMineRockCount++;
                }
            }

            MineRock5 mineRock5 = cache.MineRock5;

            if (mineRock5 != null)
            {
                hasPickupOrMineResource = true;
                int mineRock5Id = mineRock5.GetInstanceID();
                Vector3 position = mineRock5.transform.position;

                if (_scanMineRocks5.Add(mineRock5Id) && IsWithinHorizontalRadius(_scanCenter, position, _scanRadiusSq) && MayReveal(position))
                {
                    _resources.ObserveMineRock5FromScan(mineRock5);
                    _scanObserved++;
                    _scanMineRock5Count++;
                }
            }

            DropOnDestroyed drop = cache.DropOnDestroyed;

            if (drop != null)
            {
                hasPickupOrMineResource = true;
                int dropId = drop.GetInstanceID();
                Vector3 position = drop.transform.position;

                // Unlike the other kinds, a drop counts only when ResourceDiscovery accepts it.
                if (_scanDestroyedDrops.Add(dropId) && IsWithinHorizontalRadius(_scanCenter, position, _scanRadiusSq) && MayReveal(position) && _resources.ObserveDropOnDestroyedFromScan(drop))
                {
                    _scanObserved++;
                    _scanDestroyedDropCount++;
                }
            }
        }

        // The visual ore path runs only for colliders that have no resource component, so a
        // deposit is never reported both ways.
        if (hasPickupOrMineResource || !TryGetCachedVisibleMineable(collider, out visibleMineable, out resourcePrefab))
            return;

        if (visibleMineable == null || string.IsNullOrEmpty(resourcePrefab)) return;
        string visualKey = visibleMineable.GetInstanceID() + ":" + resourcePrefab;

        if (_visualOreObjects.Add(visualKey))
        {
            Vector3 visualPosition = visibleMineable.transform.position;

            if (IsWithinHorizontalRadius(_scanCenter, visualPosition, _scanRadiusSq) && MayReveal(visualPosition) && _resources.ObserveVisibleMineableFromScan(visibleMineable, resourcePrefab))
            {
                _scanObserved++;
                _scanVisualOreCount++;
            }
        }
    }

    private void FinishScan()
    {
        _scanInProgress = false;
        // Pruning runs at most once every 60 s, and only at the end of a pass.
        if (Time.unscaledTime >= _nextColliderCachePrune)
        {
            _nextColliderCachePrune = Time.unscaledTime + 60f;
            PruneColliderCaches();
        }

        // The summary and the buffer-full warning need both DebugLogging and
        // VerboseRuntimeLogging.
        if (_config.DebugLogging.Value)
        {
            if (_config.VerboseRuntimeLogging.Value)
            {
                _log.LogInfo("Area scan checked " + _scanObserved + " nearby resource sources inside " + _scanRadius.ToString("0") + "m" + (_config.MatchAreaScanToMapRevealRadius.Value ? " [map-matched]" : " [manual]") + " (Pickable=" + _scanPickableCount + ", MineRock=" + _scanMineRockCount + ", MineRock5=" + _scanMineRock5Count + ", VisualOre=" + _scanVisualOreCount + ", DropOnDestroyed=" + _scanDestroyedDropCount + "; local collider scan).");

                if (_nearbyColliderCount >= _colliderBuffer.Length)
                {
                    _log.LogWarning("Area scan collider buffer filled (" + _colliderBuffer.Length + "). Nearby discovery may be incomplete in this unusually dense area.");
                }
            }
        }
    }

    private void ResetActiveScan()
    {
        _scanInProgress = false;
        _scanCursor = 0;
        _nearbyColliderCount = 0;
    }

    /// <summary>
    /// A cached entry is reused only if it is the same collider (Unity equality, so a destroyed
    /// collider fails the check) and has not expired. Otherwise the parent chain is searched again
    /// and the entry is replaced.
    /// </summary>
    private ResourceComponentCacheEntry GetCachedResourceComponents(Collider collider)
    {
        if (collider == null)
            return null;

        int id = collider.GetInstanceID();
        if (_resourceColliderCache.TryGetValue(id, out ResourceComponentCacheEntry cached) && cached != null && cached.Collider == collider && Time.unscaledTime < cached.ExpiresAt)
            return cached;

        cached = new ResourceComponentCacheEntry();
        cached.Collider = collider;
        // Entries live 45 s, so a component added to or removed from a parent is picked up after
        // at most that long.
        cached.ExpiresAt = Time.unscaledTime + 45f;
        try
        {
            // The lookup stops at the first match, in the order Pickable, MineRock5, MineRock,
            // DropOnDestroyed. An object carrying both MineRock5 and MineRock is treated as
            // MineRock5 only.
            cached.Pickable = collider.GetComponentInParent<Pickable>();
            if (cached.Pickable == null)
            {
                cached.MineRock5 = collider.GetComponentInParent<MineRock5>();
                if (cached.MineRock5 == null)
                {
                    cached.MineRock = collider.GetComponentInParent<MineRock>();
                    if (cached.MineRock == null)
                        cached.DropOnDestroyed = collider.GetComponentInParent<DropOnDestroyed>();
                }
            }
        }
        catch
        {
        }

        _resourceColliderCache[id] = cached;
        return cached;
    }

    /// <summary>
    /// An entry is dropped when its collider is destroyed or its time has run out. Keys are
    /// gathered first and removed after the loop, since a dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private void PruneColliderCaches()
    {
        List<int> stale = new List<int>();
        float now = Time.unscaledTime;
        foreach (KeyValuePair<int, ResourceComponentCacheEntry> pair in _resourceColliderCache)
        {
            ResourceComponentCacheEntry entry = pair.Value;
            if (entry == null || entry.Collider == null || now >= entry.ExpiresAt)
                stale.Add(pair.Key);
        }
        for (int i = 0; i < stale.Count; i++)
            _resourceColliderCache.Remove(stale[i]);

        stale.Clear();
        foreach (KeyValuePair<int, VisualOreCacheEntry> pair in _visualOreCache)
        {
            VisualOreCacheEntry entry = pair.Value;
            if (entry == null || entry.Collider == null || now >= entry.ExpiresAt)
                stale.Add(pair.Key);
        }
        for (int i = 0; i < stale.Count; i++)
            _visualOreCache.Remove(stale[i]);
    }

    /// <summary>
    /// Misses are cached as well: for 30 s, against 60 s for a hit. Colliders with no ore match are
    /// therefore not walked again on every pass.
    /// </summary>
    private bool TryGetCachedVisibleMineable(Collider collider, out GameObject source, out string resourcePrefab)
    {
        source = null;
        resourcePrefab = string.Empty;
        if (collider == null)
            return false;

        int id = collider.GetInstanceID();
        VisualOreCacheEntry cached;
        if (_visualOreCache.TryGetValue(id, out cached) && cached != null && cached.Collider == collider && Time.unscaledTime < cached.ExpiresAt)
        {
            source = cached.Source;
            resourcePrefab = cached.ResourcePrefab ?? string.Empty;
            return source != null && !string.IsNullOrEmpty(resourcePrefab);
        }

        GameObject resolvedSource;
        string resolvedPrefab;
        bool found = TryFindVisibleMineable(collider, out resolvedSource, out resolvedPrefab);
        cached = new VisualOreCacheEntry
        {
            Collider = collider,
            Source = found ? resolvedSource : null,
            ResourcePrefab = found ? resolvedPrefab : string.Empty,
            ExpiresAt = Time.unscaledTime + (found ? 60f : 30f)
        };
        _visualOreCache[id] = cached;

        source = cached.Source;
        resourcePrefab = cached.ResourcePrefab;
        return found && source != null && !string.IsNullOrEmpty(resourcePrefab);
    }

    private sealed class ResourceComponentCacheEntry
    {
        internal Collider Collider;
        internal Pickable Pickable;
        internal MineRock MineRock;
        internal MineRock5 MineRock5;
        internal DropOnDestroyed DropOnDestroyed;
        internal float ExpiresAt;
    }

    private sealed class VisualOreCacheEntry
    {
        internal Collider Collider;
        internal GameObject Source;
        internal string ResourcePrefab;
        internal float ExpiresAt;
    }

    /// <summary>
    /// Walks the collider's own transform and up to six ancestors, seven levels in all. A name
    /// match at any level wins at once. A material match is only remembered, from the nearest level
    /// that has one, and is used when no level matches by name. A silver or iron match at any level
    /// makes the whole result false.
    /// </summary>
    private static bool TryFindVisibleMineable(Collider collider, out GameObject source, out string resourcePrefab)
    {
        source = null;
        resourcePrefab = string.Empty;
        if (collider == null)
            return false;

        Transform current = collider.transform;
        GameObject bestContextSource = null;
        string bestContextPrefab = string.Empty;

        for (int i = 0; current != null && i < 7; i++, current = current.parent)
        {
            GameObject go = current.gameObject;
            // Objects whose scene is not valid are skipped, such as objects that are not placed in
            // a loaded scene.
            if (go == null || !go.scene.IsValid())
                continue;

            string directIdentity;
            if (TryIdentifyVisibleSurfaceMineable(go, out directIdentity))
            {
                if (IsKnownHiddenWishboneResource(directIdentity, go.name)) return false;
                source = go;
                resourcePrefab = directIdentity;
                return true;
            }

            string contextualPrefab;
            if (TryIdentifyMineableFromMaterials(go, out contextualPrefab))
            {
                if (IsKnownHiddenWishboneResource(contextualPrefab, go.name)) return false;
                if (bestContextSource == null)
                {
                    bestContextSource = go;
                    bestContextPrefab = contextualPrefab;
                }
            }
        }

        if (bestContextSource != null && !string.IsNullOrEmpty(bestContextPrefab))
        {
            source = bestContextSource;
            resourcePrefab = bestContextPrefab;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works on normalized text: "MineRock_Copper (1)" becomes "minerockcopper1". That string
    /// contains "copper" and "minerock", so it yields CopperOre even without a mining component.
    /// </summary>
    private static bool TryIdentifyVisibleSurfaceMineable(GameObject go, out string resourcePrefab)
    {
        resourcePrefab = string.Empty;
        if (go == null)
            return false;

        string objectName = NormalizeOreText(go.name ?? string.Empty);
        // This rejection looks only at the object's own name, before the m_name values of any rock
        // components are added.
        if (ContainsIronIdentity(objectName) || objectName.Contains("silver"))
            return false;
        MineRock5 rock5 = go.GetComponent<MineRock5>();
        if (rock5 != null)
            objectName += NormalizeOreText(SafeMineRock5Name(rock5));

        MineRock rock = go.GetComponent<MineRock>();
        if (rock != null)
            objectName += NormalizeOreText(SafeMineRockName(rock));

        DropOnDestroyed destroyedDrop = go.GetComponent<DropOnDestroyed>();
        bool hasMiningComponent = rock5 != null || rock != null || destroyedDrop != null;

        // Checks run in a fixed order, and the first match wins. Copper, tin, obsidian and
        // flametal need either a mining component or a deposit-like name. Black marble, soft
        // tissue and crystal need a mining component.
        if (objectName.Contains("copper") && (hasMiningComponent || LooksLikeDepositName(objectName)))
        {
            resourcePrefab = "CopperOre";
            return true;
        }

        if (objectName.Contains("tin") && (hasMiningComponent || LooksLikeDepositName(objectName)))
        {
            resourcePrefab = "TinOre";
            return true;
        }

        if (objectName.Contains("obsidian") && (hasMiningComponent || LooksLikeDepositName(objectName)))
        {
            resourcePrefab = "Obsidian";
            return true;
        }

        if (objectName.Contains("flametal") && (hasMiningComponent || LooksLikeDepositName(objectName) || objectName.Contains("meteor")))
        {
            resourcePrefab = "FlametalOreNew";
            return true;
        }

        if (objectName.Contains("blackmarble") && hasMiningComponent)
        {
            resourcePrefab = "BlackMarble";
            return true;
        }

        if (objectName.Contains("softtissue") && hasMiningComponent)
        {
            resourcePrefab = "SoftTissue";
            return true;
        }

        if (objectName.Contains("crystal") && hasMiningComponent)
        {
            resourcePrefab = "Crystal";
            return true;
        }

        return false;
    }

    private static bool TryIdentifyMineableFromMaterials(GameObject go, out string resourcePrefab)
    {
        resourcePrefab = string.Empty;
        if (go == null)
            return false;

        Renderer[] renderers;
        // The search includes inactive children, and an exception during it counts as no match.
        try { renderers = go.GetComponentsInChildren<Renderer>(true); } catch { return false; }

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || renderer.sharedMaterials == null)
                continue;

            for (int j = 0; j < renderer.sharedMaterials.Length; j++)
            {
                Material material = renderer.sharedMaterials[j];
                if (material == null)
                    continue;

                string materialName = NormalizeOreText(material.name ?? string.Empty);
                if (materialName.Contains("silver") || ContainsIronIdentity(materialName)) continue;
                // A material counts only if its name also suggests rock, ore, a deposit, a vein or
                // a meteor. The first qualifying material, in renderer and slot order, decides the
                // result.
                bool looksMineable = materialName.Contains("rock") || materialName.Contains("ore") || materialName.Contains("deposit") || materialName.Contains("vein") || materialName.Contains("meteor");

                if (materialName.Contains("copper") && looksMineable)
                {
                    resourcePrefab = "CopperOre";
                    return true;
                }

                if (materialName.Contains("tin") && looksMineable)
                {
                    resourcePrefab = "TinOre";
                    return true;
                }

                if (materialName.Contains("obsidian") && looksMineable)
                {
                    resourcePrefab = "Obsidian";
                    return true;
                }

                if (materialName.Contains("flametal") && looksMineable)
                {
                    resourcePrefab = "FlametalOreNew";
                    return true;
                }

                if (materialName.Contains("blackmarble") && looksMineable)
                {
                    resourcePrefab = "BlackMarble";
                    return true;
                }

                if (materialName.Contains("softtissue") && (looksMineable || materialName.Contains("tissue")))
                {
                    resourcePrefab = "SoftTissue";
                    return true;
                }

                if (materialName.Contains("crystal") && looksMineable)
                {
                    resourcePrefab = "Crystal";
                    return true;
                }
            }
        }

        return false;
    }

    private static bool LooksLikeDepositName(string normalizedName)
    {
        // Works on text already normalized; "ore" and "rock" are substrings, so they also match
        // inside longer words.
        return normalizedName.Contains("minerock") || normalizedName.Contains("deposit") || normalizedName.Contains("ore") || normalizedName.Contains("vein") || normalizedName.Contains("meteor") || normalizedName.Contains("rock");
    }

    /// <summary>
    /// The prefab and object name are joined with a space before normalizing, and the space is then
    /// removed. A silver or iron term in either part therefore makes this true.
    /// </summary>
    private static bool IsKnownHiddenWishboneResource(string resourcePrefab, string objectName)
    {
        string normalized = NormalizeOreText((resourcePrefab ?? string.Empty) + " " + (objectName ?? string.Empty));
        return normalized.Contains("silver") || ContainsIronIdentity(normalized);
    }

    private static bool ContainsIronIdentity(string normalized)
    {
        if (string.IsNullOrEmpty(normalized)) return false;
        return normalized.Contains("ironscrap") || normalized.Contains("scrapiron") || normalized.Contains("muddyscrap") || normalized.Contains("muddypile") || normalized.Contains("muddy") || normalized.Contains("buriediron");
    }

    private static bool IsLiveSceneObject(UnityEngine.Component component)
    {
        if (component == null || component.gameObject == null)
            return false;

        try
        {
            var scene = component.gameObject.scene;
            return scene.IsValid();
        }
        catch
        {
            return false;
        }
    }

    private static string SafeMineRock5Name(MineRock5 rock)
    {
        if (rock == null) return string.Empty;
        try { return rock.m_name ?? string.Empty; } catch { return string.Empty; }
    }

    private static string SafeMineRockName(MineRock rock)
    {
        if (rock == null) return string.Empty;
        try { return rock.m_name ?? string.Empty; } catch { return string.Empty; }
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits: "Rock_Tin (Clone)" becomes "rocktinclone".
    /// Null or empty input gives the empty string.
    /// </summary>
    private static string NormalizeOreText(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        char[] chars = new char[value.Length];
        int count = 0;

        for (int i = 0; i < value.Length; i++)
        {
            char c = char.ToLowerInvariant(value[i]);
            if (char.IsLetterOrDigit(c))
                chars[count++] = c;
        }

        return new string(chars, 0, count);
    }


    /// <summary>
    /// With ScanUnexploredAreas off, a position is revealed only when the map reports it as
    /// explored. A missing minimap, a missing method, a non-bool result or an exception all count
    /// as unexplored.
    /// </summary>
    private bool MayReveal(Vector3 position)
    {
        if (_config.ScanUnexploredAreas.Value) return true;

        Minimap map = Minimap.instance;
        if (map == null || IsExploredMethod == null) return false;

        try
        {
            // IsExplored is found through AccessTools when the class is loaded, so it is called by
            // reflection on each check.
            object result = IsExploredMethod.Invoke(map, new object[] { position });
            return result is bool && (bool)result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Height is ignored and the edge counts as inside. For example, dx=30 and dz=40 give 2500,
    /// which is within a radius of 50 (2500).
    /// </summary>
    private static bool IsWithinHorizontalRadius(Vector3 a, Vector3 b, float radiusSq)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return dx * dx + dz * dz <= radiusSq;
    }
}
