// Stand-in for FAR's vessel aerodynamics in flight: FARVesselAero (a vessel module) voxelizes its
// vessel on the voxelization thread pool when the vessel loads (a chunk rented from VehicleVoxel and
// returned per part, filled with the body of revolution that the part's renderer bounds hold) and
// builds one aero section per part from its voxels. Once built it gives each part a
// FARAeroPartModule and every physics frame calculates each section's forces in its part's flow and
// applies them through the part module. The worker holds the vehicle's voxelLifetime lock while it
// voxelizes; the vessel module marks the vehicle retiring when it goes. Each vessel's FlightGUI
// registers itself in vesselFlightGUI and is never removed from it.
using System.Collections.Generic;
using System.Linq;
using FerramAerospaceResearch.FARPartGeometry;
using FerramAerospaceResearch.FARThreading;
using UnityEngine;

namespace FerramAerospaceResearch.FARAeroComponents
{
    public partial class VehicleAerodynamics
    {
        private readonly object voxelLifetime = new object();
        private bool voxelizing, retiring;
        public volatile FARAeroSection[] Sections;

        /// <summary>Queues the voxelization of the parts' shapes (part-local bounds, read on the main thread).</summary>
        public void VoxelizeOnWorker(Bounds[] shapes)
        {
            lock (voxelLifetime) voxelizing = true;
            VoxelizationThreadpool.Instance.QueueVoxelization(() => {
                lock (voxelLifetime)
                    try { if (!retiring) Sections = shapes.Select(Section).ToArray(); } finally { voxelizing = false; }
            });
        }

        public void Retire() { lock (voxelLifetime) retiring = true; }

        /// <summary>Fills a rented chunk's cells inside the cylinder along the part's axis that its bounds
        /// hold; the section's area is the filled volume over its length.</summary>
        private static FARAeroSection Section(Bounds shape)
        {
            VoxelChunk chunk = VehicleVoxel.RentChunk();
            int filled = 0;
            for (int i = 0; i < chunk.voxels.Length; i++) {
                float dx = (i % 8 + 0.5f) / 8f - 0.5f, dz = (i / 64 + 0.5f) / 8f - 0.5f;
                if (dx * dx + dz * dz <= 0.25f) { chunk.voxels[i] = 1; filled++; }
            }
            VehicleVoxel.ReturnChunk(chunk);
            Vector3 size = shape.size;
            float volume = filled / (float)chunk.voxels.Length * size.x * size.y * size.z;
            return new FARAeroSection { length = size.y, area = size.y > 0f ? volume / size.y : 0f, centroid = shape.center };
        }
    }

    public partial class FARVesselAero : VesselModule
    {
        private VehicleAerodynamics _vehicleAero;
        private Part[] parts;
        private FARAeroPartModule[] partModules;

        private void Start()
        {
            parts = vessel.parts.ToArray();
            _vehicleAero = new VehicleAerodynamics();
            _vehicleAero.VoxelizeOnWorker(parts.Select(Shape).ToArray());
        }

        private static Bounds Shape(Part part)
        {
            Renderer[] own = part.GetComponentsInChildren<Renderer>(true).Where(r => r.GetComponentInParent<Part>() == part).ToArray();
            Bounds world = own.Length > 0 ? own[0].bounds : new Bounds(part.transform.position, Vector3.zero);
            foreach (Renderer renderer in own) { world.Encapsulate(renderer.bounds.min); world.Encapsulate(renderer.bounds.max); }
            return new Bounds(part.transform.InverseTransformPoint(world.center), world.size);
        }

        private void FixedUpdate()
        {
            FARAeroSection[] sections = _vehicleAero?.Sections;
            if (sections == null) return;
            partModules ??= parts.Select(part => {
                var module = part.gameObject.AddComponent<FARAeroPartModule>();
                part.Modules.Add(module);
                return module;
            }).ToArray();
            for (int i = 0; i < sections.Length; i++)
                if (partModules[i] != null) partModules[i].UpdateForces(sections[i]);
        }

        private void OnDestroy() { _vehicleAero?.Retire(); }
    }

    public partial class FARAeroPartModule : FARAeroSection.IForceContext
    {
        public Vector3 LocalVelocity { get; private set; }
        /// <summary>The section's normal is the part's axis.</summary>
        public Vector3 SectionNormal => Vector3.up;
        public void AddForce(Vector3 force, Vector3 location) => AddLocalForceAndTorque(force, Vector3.zero, location);

        /// <summary>The section's forces in the part's flow (sea-level speed of sound and air viscosity),
        /// applied to the part's rigidbody.</summary>
        internal void UpdateForces(FARAeroSection section)
        {
            if (part.rb == null) return;
            Vector3 velocity = part.rb.velocity + (Vector3)Krakensbane.GetFrameVelocity();
            LocalVelocity = transform.InverseTransformDirection(velocity);
            partLocalVelNorm = LocalVelocity.normalized;
            float speed = velocity.magnitude, density = (float)part.atmDensity;
            section.CalculateAeroForces(density, speed / 340f, density * speed / 1.8e-5f, 0f, this);
            ApplyForces();
            part.rb.AddForce(transform.TransformDirection(partLocalForce));
            part.rb.AddTorque(transform.TransformDirection(partLocalTorque));
            partLocalForce = partLocalTorque = Vector3.zero;
        }
    }
}

namespace FerramAerospaceResearch.FARGUI.FARFlightGUI
{
    public partial class FlightGUI : VesselModule
    {
        public static Dictionary<Vessel, FlightGUI> vesselFlightGUI = new Dictionary<Vessel, FlightGUI>();
        private void Start() { vesselFlightGUI[vessel] = this; }
    }
}
