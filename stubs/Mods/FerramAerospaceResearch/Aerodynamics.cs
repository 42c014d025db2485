// Stand-in for FAR's aerodynamics: a section computes drag along the flow and lift across it from
// its normal, and hands the force to its context; the part module sums forces and torques at its
// centre of mass and scales them by the part's drag and body-lift factors.
using UnityEngine;

namespace FerramAerospaceResearch.FARAeroComponents
{
    public partial class FARAeroSection
    {
        public interface IForceContext
        {
            Vector3 LocalVelocity { get; }
            Vector3 SectionNormal { get; }
            void AddForce(Vector3 force, Vector3 location);
        }

        public float area = 1f, length = 1f, dragCoefficient = 0.3f, liftSlope = 2f;
        public Vector3 centroid;

        public void CalculateAeroForces(float atmDensity, float machNumber, float reynoldsPerUnitLength,
            float pseudoKnudsenNumber, IForceContext context)
        {
            Vector3 velocity = context.LocalVelocity;
            Vector3 flow = velocity.normalized;
            Vector3 normal = context.SectionNormal;
            Vector3 lift = Vector3.Cross(Vector3.Cross(flow, normal), flow).normalized;
            float dynamicPressure = 0.5f * atmDensity * velocity.sqrMagnitude;
            // Compressibility (Prandtl-Glauert below Mach 0.9), skin friction and rarefaction.
            float compressibility = 1f / Mathf.Sqrt(1f - Mathf.Min(machNumber, 0.9f) * Mathf.Min(machNumber, 0.9f));
            float friction = 0.074f / Mathf.Pow(Mathf.Max(reynoldsPerUnitLength * length, 1f), 0.2f);
            float drag = (dragCoefficient + friction) * (1f + pseudoKnudsenNumber);
            float angle = Vector3.Dot(normal, flow);
            Vector3 force = flow * (-dynamicPressure * area * drag) +
                lift * (-dynamicPressure * area * liftSlope * compressibility * angle);
            context.AddForce(force, centroid);
        }
    }

    public partial class FARAeroPartModule : PartModule
    {
        public Vector3 partLocalForce, partLocalTorque, partLocalVelNorm;

        public void AddLocalForceAndTorque(Vector3 forceVector, Vector3 torqueVector, Vector3 location)
        {
            Vector3 arm = location - part.CoMOffset;
            partLocalForce += forceVector;
            partLocalTorque += Vector3.Cross(arm, forceVector) + torqueVector;
        }

        public void ApplyForces()
        {
            Vector3 axial = partLocalVelNorm * Vector3.Dot(partLocalVelNorm, partLocalForce);
            partLocalForce = axial * part.dragScalar + (partLocalForce - axial) * part.bodyLiftScalar;
            partLocalTorque *= part.dragScalar;
        }
    }
}
