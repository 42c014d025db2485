// Parts and physics payloads (JOBS P01-P14): each RUN job's stock method is called with
// the payload as Bootstrap installed it and with it switched off, the results compared bit for bit
// and the payload's counter read; the GATE jobs' refusals are read from the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    /// <summary>
    /// Every class in the Game collection drives one shared started session and shared statics such
    /// as FlightGlobals.Vessels, and xUnit runs tests in one collection one at a time.
    /// </summary>
    [Collection("Game")]
    public class PartsPhysicsTests
    {
        /// <summary>
        /// Fails before any comparison unless Bootstrap logged an Installed line for the feature's
        /// kind. Without this check, a payload that refused to install would pass every test by
        /// running stock twice.
        /// </summary>
        private static Type Payload(string name)
        {
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] " + Kind(name) + " Installed"));
            return Session.Loaded(name, name);
        }

        /// <summary>
        /// Maps a payload type name to its manifest kind. Any name not listed,
        /// LiftProjectionFeature included, falls through to lift-projection, so a misspelt name
        /// shows up as a missing lift-projection log line rather than as an exception.
        /// </summary>
        private static string Kind(string name) => name switch {
            "DeltaVEngineGroupFeature" => "engine-groups", "DeltaVResourceIndexFeature" => "fuel-index",
            "PartSetPullFeature" => "priority-fuel", "ResourceMassFeature" => "resource-mass",
            "ModuleSlotFeature" => "module-slot", "DragCubeFastFeature" => "drag-cube",
            "CubeAxisAreaFeature" => "drag-axis-area", "BuoyancyPoseFeature" => "buoyancy-pose",
            "OriginVelocityFeature" => "origin-velocity", _ => "lift-projection" };

        private static object Call(Type type, string method, params object[] arguments) => Session.Call(type, method, arguments);

        /// <summary>
        /// Tests only ever assert on the change in this counter across their own runs. The session
        /// is shared, so earlier tests may already have raised it.
        /// </summary>
        private static long Applications(Type feature) => (long)Call(feature, "Applications");

        /// <summary>Runs stock with the feature switched off, then with it on again.</summary>
        private static T Stock<T>(Type feature, Func<T> run)
        {
            // Re-enabling in finally means later runs go through the payload even if the stock run
            // throws. The tests' applied + 1 checks also show that a switched-off payload must not
            // count.
            Call(feature, "SetEnabled", false);
            try { return run(); }
            finally { Call(feature, "SetEnabled", true); }
        }

        /// <summary>
        /// Comparing raw bit patterns makes 0f (0x00000000) and -0f (0x80000000) differ, where a
        /// value comparison would call them equal.
        /// </summary>
        private static void Same(float a, float b) => Assert.Equal(BitConverter.SingleToInt32Bits(a), BitConverter.SingleToInt32Bits(b));
        private static void Same(Vector3 a, Vector3 b) { Same(a.x, b.x); Same(a.y, b.y); Same(a.z, b.z); }

        /// <summary>
        /// Each part gets its own GameObject, and the id keeps the twelve tanks or five tanks told
        /// apart.
        /// </summary>
        private static Part NewPart(uint id)
        {
            Part part = new GameObject("part" + id).AddComponent<Part>();
            part.persistentId = id;
            return part;
        }

        /// <summary>
        /// The ids 1 and 2 are what the engines' Propellant(1) and Propellant(2) refer to in the
        /// fuel-group test.
        /// </summary>
        private static readonly PartResourceDefinition Fuel = new PartResourceDefinition("LiquidFuel", 1, 0.005f, 2010);
        private static readonly PartResourceDefinition Oxidizer = new PartResourceDefinition("Oxidizer", 2, 0.005f, 1551);

        [Fact]
        public void EngineGroupsAndFuelIndexGiveTheStockFuelGroups()
        {
            Type groups = Payload("DeltaVEngineGroupFeature"), index = Payload("DeltaVResourceIndexFeature");
            var parts = new HashSet<Part>();
            // Tanks 3, 6, 9 and 12 get fuel only and the other eight get fuel and oxidizer, so the
            // groups carry two different resource-id lists.
            for (uint id = 1; id <= 12; id++) {
                Part tank = NewPart(id);
                tank.SimulationResources.Add(new PartResource(tank, Fuel, 90, 90));
                if (id % 3 != 0) tank.SimulationResources.Add(new PartResource(tank, Oxidizer, 110, 110));
                parts.Add(tank);
            }
            var set = new PartSet(parts);
            // All tanks share one crossfeed set, so every engine can reach every tank.
            foreach (Part part in parts) part.simulationCrossfeedPartSet = set;
            var stage = new DeltaVStageInfo(parts);
            // The first three parts in HashSet order become engines, each burning resources 1 and
            // 2.
            var engines = parts.Take(3).Select(part => {
                var engine = new DeltaVEngineInfo(stage.GetPartInfo(part));
                engine.propellantInfo.Add(new DeltaVPropellantInfo(new Propellant(1)));
                engine.propellantInfo.Add(new DeltaVPropellantInfo(new Propellant(2)));
                return engine;
            }).ToList();
            // GetEngineResourceParts is private, so it is reached by reflection and invoked on the
            // same stage for both runs.
            MethodInfo collect = typeof(DeltaVStageInfo).GetMethod("GetEngineResourceParts", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<List<DeltaVEngineResourcePartInfo>> run = () =>
                (List<DeltaVEngineResourcePartInfo>)collect.Invoke(stage, new object[] { new List<DeltaVEngineInfo>(engines) });
            // Both counters are read before either run. The checks below then expect exactly one
            // application each, from the payload run alone.
            long grouped = Applications(groups), indexed = Applications(index);

            // Both payloads must be off for the stock run. fuel-index is switched off outside
            // Stock, engine-groups inside it, and fuel-index comes back on in finally.
            Call(index, "SetEnabled", false);
            List<DeltaVEngineResourcePartInfo> stock;
            try { stock = Stock(groups, run); } finally { Call(index, "SetEnabled", true); }
            List<DeltaVEngineResourcePartInfo> fast = run();

            // Twelve entries, one per tank.
            Assert.Equal(12, stock.Count);
            // The sequences are compared in order, so the payload must also keep stock's ordering
            // of parts and of ids within each part.
            Assert.Equal(stock.Select(g => g.resourcePart), fast.Select(g => g.resourcePart));
            Assert.Equal(stock.Select(g => string.Join(",", g.resourceIdsUsed)), fast.Select(g => string.Join(",", g.resourceIdsUsed)));
            Assert.Equal(grouped + 1, Applications(groups));
            Assert.Equal(indexed + 1, Applications(index));
            // fuel-index installs only over engine-groups alone; now the collector is already its own.
            Assert.Equal("Expected StockOverEngineering engine-group owner", Call(index, "Install"));
        }

        [Fact]
        public void PriorityFuelDrawsTheStockAmounts()
        {
            Type feature = Payload("PartSetPullFeature");
            // The tanks are rebuilt on every run because ProcessRequest drains them, and the
            // second run must start from the same amounts.
            Func<(double[], double[])> run = () => {
                var parts = new HashSet<Part>();
                for (uint id = 1; id <= 5; id++) {
                    Part tank = NewPart(id);
                    // Odd ids get priority 1 and even ids priority 0, which splits the tanks
                    // across more than one priority list.
                    tank.resourcePriority = (int)id % 2;
                    // Amounts are 100·id/3: 33.33…, 66.67…, 100, 133.33… and 166.67… out of 200,
                    // which is 500 units in all.
                    tank.SimulationResources.Add(new PartResource(tank, Fuel, 100.0 * id / 3, 200));
                    parts.Add(tank);
                }
                var set = new PartSet(parts);
                PartSet.ResourcePrioritySet fuel = set.GetOrCreateList(Fuel.id, true, true);
                Part engine = NewPart(9);
                // Requests grow from 0.37 by 0.11 up to 0.37 + 63·0.11 = 7.3, totalling 245.44
                // units. The doubles each request returned are kept for bitwise comparison.
                double[] taken = Enumerable.Range(0, 64).Select(i => set.ProcessRequest(engine, fuel, 0.37 + i * 0.11, true, true, true)).ToArray();
                // Remaining amounts are read in the set's list order, so a different draw order
                // between tanks shows up even when the totals agree.
                return (taken, fuel.lists.SelectMany(list => list).Select(tank => tank.amount).ToArray());
            };
            long applied = Applications(feature);
            var stock = Stock(feature, run);
            var fast = run();
            Assert.Equal(stock.Item1.Select(BitConverter.DoubleToInt64Bits), fast.Item1.Select(BitConverter.DoubleToInt64Bits));
            Assert.Equal(stock.Item2.Select(BitConverter.DoubleToInt64Bits), fast.Item2.Select(BitConverter.DoubleToInt64Bits));
            // Only a rise is required, since the 64 requests in one run may each pass through the
            // payload.
            Assert.True(Applications(feature) > applied);
        }

        [Fact]
        public void ResourceMassIsUnchanged()
        {
            Type feature = Payload("ResourceMassFeature");
            Part part = NewPart(1);
            part.Resources.Add(new PartResource(part, Fuel, 123.4, 200));
            part.Resources.Add(new PartResource(part, Oxidizer, 150.1, 240));
            // The tuple holds both the returned mass and the thermal value from the out parameter,
            // so both outputs are compared.
            Func<(float, double)> run = () => (part.GetResourceMass(out double thermal), thermal);
            long applied = Applications(feature);
            var stock = Stock(feature, run);
            var fast = run();
            Same(stock.Item1, fast.Item1);
            Assert.Equal(BitConverter.DoubleToInt64Bits(stock.Item2), BitConverter.DoubleToInt64Bits(fast.Item2));
            Assert.Equal(applied + 1, Applications(feature));
        }

        /// <summary>
        /// Counts OnUpdate calls, so the test sees exactly which modules the part dispatched to.
        /// </summary>
        private sealed class CountingModule : PartModule
        {
            public int updates;
            public override void OnUpdate() { updates++; }
        }

        [Fact]
        public void ModuleSlotDispatchesLikeStock()
        {
            Type feature = Payload("ModuleSlotFeature");
            Part part = NewPart(1);
            CountingModule[] modules = Enumerable.Range(0, 4).Select(i => part.gameObject.AddComponent<CountingModule>()).ToArray();
            // The third module is disabled; stock dispatch must skip it.
            modules[2].isEnabled = false;
            foreach (var module in modules) part.modules.Add(module);
            long applied = Applications(feature);
            // The stock pass runs first, so its array holds the counts after one update.
            var stock = Stock(feature, () => { part.ModulesOnUpdate(); return modules.Select(m => m.updates).ToArray(); });
            part.ModulesOnUpdate();
            Assert.Equal(new[] { 1, 1, 0, 1 }, stock);
            // The payload's update adds one more to each enabled module, and the disabled one
            // stays at 0 through both updates.
            Assert.Equal(new[] { 2, 2, 0, 2 }, modules.Select(m => m.updates));
            Assert.Equal(applied + 1, Applications(feature));
        }

        /// <summary>
        /// Every curve gets two keys so that lookups between them interpolate.
        /// </summary>
        private static DragCubeList NewCube()
        {
            var cube = new DragCubeList();
            PhysicsGlobals.SurfaceCurvesList curves = cube.SurfaceCurves;
            curves.dragCurveTail.Add(0, 0.1f); curves.dragCurveTail.Add(2, 0.2f);
            curves.dragCurveSurface.Add(0, 0.7f); curves.dragCurveSurface.Add(2, 1.1f);
            curves.dragCurveTip.Add(0, 0.9f); curves.dragCurveTip.Add(2, 1.3f);
            curves.dragCurveMultiplier.Add(0, 1f); curves.dragCurveMultiplier.Add(2, 1.7f);
            cube.DragCurveCd.Add(0, 0.3f); cube.DragCurveCd.Add(1, 1f);
            cube.DragCurveCdPower.Add(0, 0.8f); cube.DragCurveCdPower.Add(2, 1.2f);
            cube.DragCurveMultiplier.Add(0, 1f); cube.DragCurveMultiplier.Add(2, 2.3f);
            cube.BodyLiftCurve.liftCurve.Add(0, 0f); cube.BodyLiftCurve.liftCurve.Add(1, 0.4f);
            // Face f gets 1.3 + 0.7f, then 0.6 for even f and 1.1 for odd f, then 0.2f. For
            // example, face 3 gets 3.4, 1.1 and 0.6.
            for (int face = 0; face < 6; face++) cube.SetFace(face, 1.3f + face * 0.7f, face % 2 == 0 ? 0.6f : 1.1f, 0.2f * face);
            return cube;
        }

        [Fact]
        public void DragCubeIsBitIdenticalToStock()
        {
            Type feature = Payload("DragCubeFastFeature");
            DragCubeList cube = NewCube();
            // The first two directions are close to unit length, and Vector3.back lies along a
            // cube axis.
            Vector3[] directions = { new Vector3(0.6f, -0.8f, 0f), new Vector3(0.267f, 0.535f, -0.802f), Vector3.back };
            // Each direction gets a fresh CubeData, with 0.4, 0.9 and 1.4 as the second argument.
            // Results therefore don't pile up in one struct.
            Func<DragCubeList.CubeData[]> run = () => directions.Select((direction, i) => {
                var data = new DragCubeList.CubeData();
                cube.AddSurfaceDragDirection(direction, 0.4f + i * 0.5f, ref data);
                return data;
            }).ToArray();
            long applied = Applications(feature);
            var stock = Stock(feature, run);
            var fast = run();
            for (int i = 0; i < directions.Length; i++) {
                // Every field of CubeData is compared, so a payload that matched the forces but
                // drifted in an intermediate such as depth or taperDot still fails.
                Same(stock[i].liftForce, fast[i].liftForce); Same(stock[i].area, fast[i].area); Same(stock[i].areaDrag, fast[i].areaDrag);
                Same(stock[i].depth, fast[i].depth); Same(stock[i].crossSectionalArea, fast[i].crossSectionalArea);
                Same(stock[i].exposedArea, fast[i].exposedArea); Same(stock[i].dragCoeff, fast[i].dragCoeff); Same(stock[i].taperDot, fast[i].taperDot);
            }
            // One application per direction, all from the payload run.
            Assert.Equal(applied + directions.Length, Applications(feature));
            // The FAR drag-cube payload is not in the source: the row keeps this payload.
            Assert.Contains(Quamevik.Menu.StartupOptions.EnabledModules(Path.Combine(Session.PluginData, "modules.tsv")),
                row => row.StartsWith("drag-cube\tDragCubeFastFeature.dll.bin"));
        }

        [Fact]
        public void CubeAxisAreaIsExact()
        {
            Type feature = Payload("CubeAxisAreaFeature");
            // No faces are set: GetCubeAreaDir receives its six areas through the array, so the
            // cube's own state plays no part.
            var cube = new DragCubeList();
            float[] areas = { 2f, 1.5f, 3.25f, 5f, 0.75f, 4.5f };
            // Axis-aligned directions are mixed with oblique ones that weight several faces at
            // once.
            Vector3[] directions = { Vector3.right, new Vector3(0.6f, -0.8f, 0f), new Vector3(-0.267f, 0.535f, -0.802f), Vector3.forward };
            Func<float[]> run = () => directions.Select(direction => cube.GetCubeAreaDir(direction, areas)).ToArray();
            long applied = Applications(feature);
            var stock = Stock(feature, run);
            var fast = run();
            for (int i = 0; i < directions.Length; i++) Same(stock[i], fast[i]);
            Assert.Equal(applied + directions.Length, Applications(feature));
        }

        [Fact]
        public void BuoyancyCentresAreUnchanged()
        {
            Type feature = Payload("BuoyancyPoseFeature");
            Part part = NewPart(1);
            // partTransform is pointed at the part's own transform so the pose set below is the
            // one buoyancy reads.
            part.partTransform = part.transform;
            part.transform.position = new Vector3(3.1f, -7.2f, 12.5f);
            // A near-unit rotation, so the centres depend on a rotated pose rather than on the
            // identity.
            part.transform.rotation = new Quaternion(0.1f, 0.3f, -0.2f, 0.927f);
            part.CoMOffset = new Vector3(0f, 0.2f, 0f);
            part.CenterOfBuoyancy = new Vector3(0.4f, -0.3f, 0.15f);
            part.CenterOfDisplacement = new Vector3(-0.2f, 0.05f, 0.6f);
            var buoyancy = part.gameObject.AddComponent<PartBuoyancy>();
            buoyancy.part = part;
            // FixedUpdate is private and is invoked directly, giving one deterministic step per
            // run without waiting for physics frames.
            MethodInfo step = typeof(PartBuoyancy).GetMethod("FixedUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<(Vector3, Vector3)> run = () => { step.Invoke(buoyancy, null); return (buoyancy.centerOfBuoyancy, buoyancy.centerOfDisplacement); };
            long applied = Applications(feature);
            var stock = Stock(feature, run);
            var fast = run();
            Same(stock.Item1, fast.Item1);
            Same(stock.Item2, fast.Item2);
            Assert.Equal(applied + 1, Applications(feature));
        }

        [Fact]
        public void OriginShiftResolvesVelocityOnlyForEmittersWithParticles()
        {
            Type feature = Payload("OriginVelocityFeature");
            var origin = new GameObject("origin").AddComponent<FloatingOrigin>();
            // The part, emitters and vessel are rebuilt on every run because the origin shift
            // moves the particles in place.
            Func<Vector3[]> run = () => {
                Part part = NewPart(1);
                part.rb = part.gameObject.AddComponent<Rigidbody>();
                part.rb.velocity = new Vector3(12f, -3f, 40f);
                var group = new FXGroup();
                // Two emitters, but only the second gets particles, which is the case named in the
                // test.
                for (int i = 0; i < 2; i++) group.fxEmitters.Add(part.gameObject.AddComponent<ParticleSystem>());
                // Five particles at (i, 2i, 1) for i = 0…4.
                var particles = Enumerable.Range(0, 5).Select(i => new ParticleSystem.Particle { position = new Vector3(i, 2f * i, 1f) }).ToArray();
                group.fxEmitters[1].SetParticles(particles, particles.Length);
                part.fxGroups.Add(group);
                var vessel = new GameObject("vessel").AddComponent<Vessel>();
                vessel.parts.Add(part);
                // The vessel is registered only for the duration of setOffset. Removing it and
                // restoring TerrainShaderOffset in finally means the second run and later tests
                // start from the same global state.
                FlightGlobals.Vessels.Add(vessel);
                Vector3d terrain = FloatingOrigin.TerrainShaderOffset;
                // Shifts the origin by (100, 0, −50).
                try { origin.setOffset(new Vector3d(100, 0, -50), Vector3d.zero); }
                finally { FlightGlobals.Vessels.Remove(vessel); FloatingOrigin.TerrainShaderOffset = terrain; }
                var moved = new ParticleSystem.Particle[5];
                group.fxEmitters[1].GetParticles(moved);
                return moved.Select(p => p.position).ToArray();
            };
            // Only counter slots 2 and 3 are checked. Each must rise by exactly one across the
            // stock and payload runs together.
            long[] before = (long[])Call(feature, "ReadCounters");
            var stock = Stock(feature, run);
            var fast = run();
            for (int i = 0; i < stock.Length; i++) Same(stock[i], fast[i]);
            long[] after = (long[])Call(feature, "ReadCounters");
            Assert.Equal(before[2] + 1, after[2]);
            Assert.Equal(before[3] + 1, after[3]);
        }

        [Fact]
        public void OriginPhaseTraceIsSavedAtQuitWhenAsked()
        {
            Session.Start();
            // A unique file name keeps concurrent or repeated runs from reading each other's
            // trace.
            string trace = Path.Combine(Path.GetTempPath(), "origin-phases-" + Guid.NewGuid().ToString("N") + ".tsv");
            // The variable is cleared in finally so later host runs don't write a trace.
            Environment.SetEnvironmentVariable("QUAMEVIK_ORIGIN_PHASE_TRACE", trace);
            string output;
            try { output = Session.RunHost(Session.GameRoot); }
            finally { Environment.SetEnvironmentVariable("QUAMEVIK_ORIGIN_PHASE_TRACE", null); }
            Assert.DoesNotContain("Unexpected setOffset layout", output);
            string[] rows = File.ReadAllLines(trace);
            File.Delete(trace);
            Assert.Equal("phase\tcalls\tticks\tms", rows[0]);
            // Besides the phase names, their order is checked, so a reordering of setOffset's
            // phases fails here.
            Assert.Equal(new[] { "bodies", "vessels_and_part_emitters", "shared_effects", "registered_particles",
                "physical_objects", "terrain_shader_offset", "shift_event" }, rows.Skip(1).Select(row => row.Split('\t')[0]));
        }

        [Fact]
        public void RegisteredBatchShiftsTheFlightsRegisteredParticlesWhenAsked()
        {
            Session.Start();
            string result = Path.Combine(Path.GetTempPath(), "origin-batch-" + Guid.NewGuid().ToString("N") + ".csv");
            // Both variables are cleared in finally so later host runs neither batch nor write
            // results.
            Environment.SetEnvironmentVariable("QUAMEVIK_ORIGIN_REGISTERED_BATCH", "1");
            Environment.SetEnvironmentVariable("QUAMEVIK_ORIGIN_BATCH_RESULT", result);
            string output;
            try { output = Session.RunHost(Session.GameRoot); }
            finally {
                Environment.SetEnvironmentVariable("QUAMEVIK_ORIGIN_REGISTERED_BATCH", null);
                Environment.SetEnvironmentVariable("QUAMEVIK_ORIGIN_BATCH_RESULT", null);
            }
            Assert.DoesNotContain("Stock loop layout differs", output);
            string[] rows = File.ReadAllLines(result);
            File.Delete(result);
            // Expects one batch of 64 particles, all 64 verified and none mismatched.
            Assert.Equal(new[] { "batches,particles,verified,mismatches", "1,64,64,0" }, rows);
        }

        [Fact]
        public void LiftProjectionIsBitIdentical()
        {
            Type feature = Payload("LiftProjectionFeature");
            var integrator = new GameObject("integrator").AddComponent<FlightIntegrator>();
            Part part = NewPart(1);
            part.bodyLiftScalar = 0.35f;
            part.bodyLiftDirection = new Vector3(0.2f, 1f, 0.45f);
            // Three drag directions, the first not of unit length, each written to the part before
            // ApplyAeroLift reads it.
            Func<Vector3[]> run = () => new[] { new Vector3(0f, 0f, -2f), new Vector3(0.6f, 0f, -0.8f), new Vector3(0.1f, -0.3f, 0.7f) }
                .Select(drag => { part.dragVectorDir = drag; integrator.ApplyAeroLift(part, null, ForceMode.Force); return part.bodyLiftForce; }).ToArray();
            var stock = Stock(feature, run);
            var fast = run();
            for (int i = 0; i < stock.Length; i++) Same(stock[i], fast[i]);
            // This payload is checked by its Harmony transpiler's owner rather than by an
            // application counter.
            MethodInfo target = typeof(FlightIntegrator).GetMethod("ApplyAeroLift");
            Assert.Contains(Harmony.GetPatchInfo(target).Transpilers, patch => patch.owner == "quamevik.stock.lift-projection");
        }

        [Theory]
        [InlineData("zero-force", "Unity player binary differs from the verified zero-vector implementation")]
        [InlineData("sync-gate", "Unsupported Unity platform")]
        [InlineData("engine-pose", "Unsupported Unity platform")]
        [InlineData("fuel-totals-array", "Unrecognized stock totals method")]
        public void GateJobsLogTheirRefusal(string kind, string refusal)
        {
            // Each gate kind must have logged its own refusal text during start-up.
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] " + kind + " " + refusal));
        }
    }
}
