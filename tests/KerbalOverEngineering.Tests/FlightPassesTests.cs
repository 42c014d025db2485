/*
 * Checks the FlightPasses ownership on a started host: the start takes over its entry points under
 * one Harmony owner, FlightIntegrator.Integrate on a hand-built part applies the queued forces and
 * the computed drag to the rigidbody, and a foreign patch on a group's target makes ActivateGroup
 * skip that group. Each test calls Session.Start itself and reaches private members by reflection.
 * The last test unpatches the owner from one target and owns it again in its finally block, so
 * later tests see the state the start left.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Host;
using Quamevik.FlightPasses;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    /// <summary>A55: 041's Ownership takes over the reviewed flight entry points and computes the physics.</summary>
    [Collection("Game")]
    public class FlightPassesTests
    {
        const string Owner = "StockOverEngineering.FlightPasses";

        [Fact]
        public void TheStartOwnsTheReviewedEntryPoints()
        {
            Session.Start();
            // Both counts are part of the exact log lines, so one callback or entry point more or
            // fewer fails the test.
            Assert.True(Session.Logged("[QUAMEVIK FlightPasses] Removed 5 upstream callbacks from reviewed targets."));
            Assert.True(Session.Logged("[QUAMEVIK FlightPasses] Owned 13 reviewed entry points."));
            // The Part parameter picks this Integrate overload.
            MethodInfo integrate = AccessTools.DeclaredMethod(typeof(FlightIntegrator), "Integrate", new[] { typeof(Part) });
            // Owners must be exactly this one id: no other owner has patched Integrate.
            Assert.Equal(new[] { Owner }, Harmony.GetPatchInfo(integrate).Owners);
        }

        [Fact]
        public void IntegratingAPartAppliesThePipelineForcesToItsRigidbody()
        {
            Session.Start();
            Runner.LoadScene(GameScenes.FLIGHT);
            var craft = new GameObject("FlightPassesVessel");
            var body = new GameObject("FlightPassesBody");
            var partObject = new GameObject("FlightPassesPart");
            // The vessel, body and part are built by hand on their own objects and removed with
            // DestroyImmediate in finally, so none of them lingers into later tests.
            try {
                Vessel vessel = craft.AddComponent<Vessel>();
                FlightIntegrator integrator = craft.AddComponent<FlightIntegrator>();
                integrator.vessel = vessel;
                integrator.currentMainBody = body.AddComponent<CelestialBody>();
                integrator.mach = 0.3;
                Part part = partObject.AddComponent<Part>();
                part.partTransform = partObject.transform;
                part.rb = partObject.AddComponent<Rigidbody>();
                part.rb.velocity = new Vector3(0f, 0f, 100f);
                part.atmDensity = 1.2;
                // All six drag cube faces get the same values, so the drag does not depend on
                // which face meets the flow.
                for (int face = 0; face < 6; face++) part.dragCubes.SetFace(face, 2f, 1f, 1f);
                part.force = new Vector3d(0, 10, 0);
                // Applied at the centre of mass, this held force adds to the total force on the
                // body.
                part.forces.Add(new Part.ForceHolder(new Vector3(1f, 0f, 0f), part.rb.worldCenterOfMass));
                vessel.parts.Add(part);

                integrator.Integrate(part);

                // Queued forces reach the body and are cleared; drag opposes the flow with the
                // scalar the pipeline computed from the drag cube.
                Vector3 drag = -part.dragVectorDir * part.dragScalar;
                Assert.True(part.dragScalar > 0f);
                Assert.True(Vector3.Dot(drag, part.rb.velocity) < 0f);
                // Expected total: queued (0, 10, 0) plus held (1, 0, 0) gives (1, 10, 0), plus the
                // drag, within 1e-4.
                Assert.True((part.rb.AccumulatedForce - (new Vector3(1f, 10f, 0f) + drag)).magnitude < 1e-4f);
                Assert.True(part.force.IsZero());
                Assert.Empty(part.forces);

                // Half under water, the dry half still meets the air's drag.
                integrator.currentMainBody.ocean = true;
                // Half the part is under water, and the drag must still come out positive.
                part.submergedPortion = 0.5;
                integrator.Integrate(part);
                Assert.True(part.dragScalar > 0f);
                // Falling straight down, the projection still turns the sightline onto the up axis.
                var down = new Vector3d(0, -1, 0);
                // Down and up are opposite vectors, the case where a rotation between two
                // directions has no single axis; the assert checks an exact result.
                var rotation = (QuaternionD)AccessTools.Method("Quamevik.FlightPasses.FlightMath:ProjectionRotation").Invoke(null, new object[] { down, Vector3d.up });
                Assert.True(rotation * down == Vector3d.up);
            } finally {
                UnityEngine.Object.DestroyImmediate(craft);
                UnityEngine.Object.DestroyImmediate(body);
                UnityEngine.Object.DestroyImmediate(partObject);
            }
        }

        [Fact]
        public void AForeignPatchOnAGroupTargetSkipsThatGroup()
        {
            Session.Start();
            MethodInfo solar = AccessTools.DeclaredMethod(typeof(ModuleDeployableSolarPanel), "CalculateTrackingLOS");
            Type ownership = typeof(Ownership);
            // The private nested CommunityRoutes type is built through a non-public constructor
            // from the assembly holding BasePatch.
            object upstream = Activator.CreateInstance(ownership.GetNestedType("CommunityRoutes", BindingFlags.NonPublic),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { typeof(KSPCommunityFixes.BasePatch).Assembly }, null);
            MethodInfo activate = ownership.GetMethod("ActivateGroup", BindingFlags.NonPublic | BindingFlags.Static);
            var owned = new Harmony(Owner);
            var foreign = new Harmony("tests.flight-passes.foreign");
            // The owner's own patch comes off first, so the foreign prefix is the only patch on
            // the target.
            owned.Unpatch(solar, HarmonyPatchType.All, Owner);
            foreign.Patch(solar, prefix: new HarmonyMethod(typeof(FlightPassesTests), nameof(Foreign)));
            try {
                // Invoke copies ref and out results back into args, which is how slot 6 is read
                // after the call.
                object[] args = { "solar panels", new MethodBase[] { solar }, upstream, owned, null, solar, 0, 0 };
                activate.Invoke(null, args);
                Assert.True(Session.Logged("[QUAMEVIK FlightPasses] Skipped solar panels: existing patch on"));
                // Slot 6 stays 0 because nothing in the skipped group was taken over.
                Assert.Equal(0, (int)args[6]);
                Assert.Equal(new[] { "tests.flight-passes.foreign" }, Harmony.GetPatchInfo(solar).Owners);
            } finally {
                // Without the foreign patch the group is owned again, as at the start.
                foreign.Unpatch(solar, HarmonyPatchType.All, "tests.flight-passes.foreign");
                object[] args = { "solar panels", new MethodBase[] { solar }, upstream, owned, null, solar, 0, 0 };
                activate.Invoke(null, args);
                // With the target free again the group is taken over once more, and slot 6 becomes
                // 1.
                Assert.Equal(1, (int)args[6]);
            }
        }

        /// <summary>
        /// An empty prefix whose only job is to make the foreign patch exist.
        /// </summary>
        static void Foreign() { }
    }
}
