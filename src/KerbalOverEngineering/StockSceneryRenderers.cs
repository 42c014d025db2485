/*
 * Collects the Renderers found under stock scenery into a map from each Renderer to a set of
 * labels made of a source kind and a body name, such as "city:" plus the body's name. Populate
 * does the scan as an iterator and yields 0 after each body, definition or object, so a caller can
 * spread the work over several frames. Find drains that iterator in one call. Each source funnels
 * into AddRoot, which merges labels per Renderer, so a renderer reached from several sources keeps
 * one entry with several labels.
 */
using System;
using System.Collections.Generic;
using Upgradeables;
using UnityEngine;

internal static class StockSceneryRenderers
{
    /// <summary>
    /// Steps Populate to the end with no water effect and discards the yielded values, so the
    /// result matches a stepped run with the same flags.
    /// </summary>
    internal static Dictionary<Renderer, HashSet<string>> Find(
        bool includeFacilities = false,
        bool includeDetachedCities = false,
        bool includeFacilityEffects = false)
    {
        var roots = new Dictionary<Renderer, HashSet<string>>();
        foreach (var ignored in Populate(roots, includeFacilities,
            includeDetachedCities, includeFacilityEffects)) {}
        return roots;
    }

    /// <summary>
    /// Adds the renderers under root, then, when effects are wanted, the demolition, repair and
    /// collapse-secondary effect prefabs of each DestructibleBuilding under root, all with the same
    /// role. The null check guards the component search; AddRoot already ignores a null root.
    /// </summary>
    private static void AddFacilityRoot(
        Dictionary<Renderer, HashSet<string>> roots, GameObject root,
        string role, bool includeEffects)
    {
        AddRoot(roots, root, role);
        if (!includeEffects || root == null)
            return;

        // Passing true also finds buildings on inactive children, so hidden or destroyed states
        // are covered.
        var destructibles = root.GetComponentsInChildren<DestructibleBuilding>(true);
        foreach (DestructibleBuilding destructible in destructibles)
        {
            AddEffect(roots, destructible.DemolitionFXPrefab, role);
            AddEffect(roots, destructible.RepairFXPrefab, role);
            if (destructible.CollapsibleObjects != null)
                foreach (DestructibleBuilding.CollapsibleObject obj in destructible.CollapsibleObjects)
                    if (obj != null)
                        AddEffect(roots, obj.SecondaryFXPrefab, role);
        }
    }

    /// <summary>
    /// Effects that are not set are skipped; otherwise the whole GameObject of the sequencer is
    /// scanned for renderers.
    /// </summary>
    private static void AddEffect(Dictionary<Renderer, HashSet<string>> roots,
        VFXSequencer effect, string role)
    {
        if (effect != null)
            AddRoot(roots, effect.gameObject, role);
    }

    /// <summary>
    /// Adds the contents of each city's LOD ranges rather than the city objects themselves. The
    /// PQSCity and PQSCity2 kinds keep their LOD data in different shapes, so each is walked
    /// separately. A null sphere adds nothing.
    /// </summary>
    private static void AddCities(Dictionary<Renderer, HashSet<string>> roots,
        PQS sphere, string label)
    {
        if (sphere == null)
            return;

        PQSCity[] cities = sphere.GetComponentsInChildren<PQSCity>(true);
        foreach (PQSCity city in cities)
        {
            if (city.lod != null)
                foreach (PQSCity.LODRange lod in city.lod)
                    if (lod != null)
                    {
                        AddRoots(roots, lod.renderers, label);
                        AddRoots(roots, lod.objects, label);
                    }
        }

        PQSCity2[] cities2 = sphere.GetComponentsInChildren<PQSCity2>(true);
        foreach (PQSCity2 city in cities2)
            if (city.objects != null)
                foreach (PQSCity2.LodObject obj in city.objects)
                    if (obj != null)
                        AddRoots(roots, obj.objects, label);
    }

    private static void AddRoots(Dictionary<Renderer, HashSet<string>> roots,
        GameObject[] objects, string label)
    {
        if (objects == null)
            return;
        foreach (GameObject obj in objects)
            AddRoot(roots, obj, label);
    }

    /// <summary>
    /// Scans the object and its inactive children. A renderer gets its label set only the first
    /// time it is seen, and the set uses ordinal comparison. For example, reaching one renderer as
    /// "city:A", then again as "city:A", then as "landmark:A" leaves it with two labels.
    /// </summary>
    private static void AddRoot(Dictionary<Renderer, HashSet<string>> roots,
        GameObject obj, string label)
    {
        if (obj == null)
            return;

        Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            HashSet<string> labels;
            if (!roots.TryGetValue(renderer, out labels))
            {
                labels = new HashSet<string>(StringComparer.Ordinal);
                roots.Add(renderer, labels);
            }
            labels.Add(label);
        }
    }

    /// <summary>
    /// Scans in a fixed order: live bodies, body prefabs, ROC definitions, ROC components, then,
    /// optionally, detached cities and facilities. If a water effect object is given, it is added
    /// once for each body with an ocean, labelled "water:" plus the body name.
    /// </summary>
    internal static IEnumerable<int> Populate(
        Dictionary<Renderer, HashSet<string>> roots,
        bool includeFacilities,
        bool includeDetachedCities,
        bool includeFacilityEffects,
        GameObject waterEffect = null)
    {
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            AddCities(roots, body.pqsController, "city:" + body.bodyName);
            if (waterEffect != null && body.ocean)
                AddRoot(roots, waterEffect, "water:" + body.bodyName);
            yield return 0;
        }
        // FindObjectsOfTypeAll also returns assets and objects not in the scene, so the body
        // prefabs' PQS copies are reached too. Entries without a body are skipped but still count
        // as one yielded step.
        PSystemBody[] bodies = Resources.FindObjectsOfTypeAll<PSystemBody>();
        for (int i = 0; i < bodies.Length; i++)
        {
            PSystemBody body = bodies[i];
            if (body != null && body.celestialBody != null)
                AddCities(roots, body.pqsVersion, "city:" + body.celestialBody.bodyName);
            yield return 0;
        }

        // Each definition that has assigned bodies and a type object adds both that object and the
        // prefab named by prefabName, once per assigned body. A definition assigned to two bodies
        // therefore gives the same renderers two "roc:" labels.
        ROCManager rocManager = ROCManager.Instance;
        if (rocManager != null && rocManager.RocTypeObjects != null &&
            rocManager.rocDefinitions != null)
        {
            foreach (ROCDefinition definition in rocManager.rocDefinitions)
            {
                GameObject instance;
                if (definition.myCelestialBodies == null ||
                    !rocManager.RocTypeObjects.TryGetValue(definition.type,
                        out instance) || instance == null)
                    continue;
                GameObject prefab = AssetBase.GetPrefab(definition.prefabName);
                foreach (RocCBDefinition assigned in definition.myCelestialBodies)
                {
                    AddRoot(roots, instance, "roc:" + assigned.name);
                    AddRoot(roots, prefab, "roc:" + assigned.name);
                }
                yield return 0;
            }
        }

        // Finds ROC components anywhere, loaded assets included, and labels each with every body
        // in its own assignment list.
        ROC[] rocs = Resources.FindObjectsOfTypeAll<ROC>();
        foreach (ROC roc in rocs)
        {
            if (roc != null && roc.myCelestialBodies != null)
                foreach (RocCBDefinition assigned in roc.myCelestialBodies)
                    AddRoot(roots, roc.gameObject, "roc:" + assigned.name);
            yield return 0;
        }

        // Detached cities get the "landmark:" label instead of "city:", and their whole
        // GameObjects are added rather than only their LOD contents, so a caller can tell them
        // apart from the LOD scan.
        if (includeDetachedCities)
        {
            PQSCity[] cities = Resources.FindObjectsOfTypeAll<PQSCity>();
            foreach (PQSCity city in cities)
            {
                if (city != null && city.celestialBody != null)
                    AddRoot(roots, city.gameObject, "landmark:" + city.celestialBody.bodyName);
                yield return 0;
            }
            PQSCity2[] city2s = Resources.FindObjectsOfTypeAll<PQSCity2>();
            foreach (PQSCity2 city2 in city2s)
            {
                if (city2 != null && city2.celestialBody != null)
                    AddRoot(roots, city2.gameObject, "landmark:" + city2.celestialBody.bodyName);
                yield return 0;
            }
            // The PQS of each body prefab is searched again, here adding whole city objects under
            // the landmark label.
            PSystemBody[] detachedBodies = Resources.FindObjectsOfTypeAll<PSystemBody>();
            for (int i = 0; i < detachedBodies.Length; i++)
            {
                PSystemBody body = detachedBodies[i];
                if (body == null || body.celestialBody == null || body.pqsVersion == null)
                    continue;
                string label = "landmark:" + body.celestialBody.bodyName;
                PQSCity[] bodyCities = body.pqsVersion.GetComponentsInChildren<PQSCity>(true);
                for (int j = 0; j < bodyCities.Length; j++)
                    AddRoot(roots, bodyCities[j].gameObject, label);
                PQSCity2[] bodyCity2s = body.pqsVersion.GetComponentsInChildren<PQSCity2>(true);
                for (int j = 0; j < bodyCity2s.Length; j++)
                    AddRoot(roots, bodyCity2s[j].gameObject, label);
                yield return 0;
            }
        }

        // Facility work is itself an iterator, so its steps are passed through to keep the
        // per-frame chunking.
        if (includeFacilities)
            foreach (int units in AddFacilities(roots, includeFacilityEffects))
                yield return units;
    }

    private static IEnumerable<int> AddFacilities(
        Dictionary<Renderer, HashSet<string>> roots, bool includeEffects)
    {
        PSystemSetup setup = PSystemSetup.Instance;
        if (setup == null || setup.SpaceCenterFacilities == null)
            yield break;

        // Tracks facilities already handled. The parent lookup and the child lookup below can
        // return the same facility, and so can several entries that share one.
        HashSet<UpgradeableFacility> visited =
            new HashSet<UpgradeableFacility>();
        foreach (PSystemSetup.SpaceCenterFacility control in setup.SpaceCenterFacilities)
        {
            if (control == null || control.hostBody == null ||
                control.facilityTransform == null)
                continue;

            string label = "facility:" + control.hostBody.bodyName;
            AddFacilityRoot(roots, control.facilityTransform.gameObject,
                label, includeEffects);
            yield return 0;
            // GetComponentInParent also checks the facility transform itself before its parents.
            // The children search after it includes inactive objects.
            foreach (int units in AddFacilityLevels(roots, visited,
                control.facilityTransform.
                GetComponentInParent<UpgradeableFacility>(), label,
                includeEffects))
                yield return units;
            UpgradeableFacility[] levels = control.facilityTransform.
                GetComponentsInChildren<UpgradeableFacility>(true);
            for (int i = 0; i < levels.Length; i++)
                foreach (int units in AddFacilityLevels(roots, visited,
                    levels[i], label, includeEffects))
                    yield return units;
        }
    }

    /// <summary>
    /// visited.Add returns false for a repeat, which ends the iterator at once. Each non-null level
    /// adds both its prefab and its placed instance and yields one step.
    /// </summary>
    private static IEnumerable<int> AddFacilityLevels(
        Dictionary<Renderer, HashSet<string>> roots,
        HashSet<UpgradeableFacility> visited, UpgradeableFacility facility,
        string role, bool includeEffects)
    {
        if (facility == null || facility.UpgradeLevels == null ||
            !visited.Add(facility))
            yield break;

        UpgradeableObject.UpgradeLevel[] levels = facility.UpgradeLevels;
        for (int i = 0; i < levels.Length; i++)
        {
            UpgradeableObject.UpgradeLevel level = levels[i];
            if (level == null)
                continue;
            AddFacilityRoot(roots, level.facilityPrefab, role, includeEffects);
            AddFacilityRoot(roots, level.facilityInstance, role, includeEffects);
            yield return 0;
        }
    }
}
