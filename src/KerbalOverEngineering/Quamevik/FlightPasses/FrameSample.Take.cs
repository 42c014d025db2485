using UnityEngine;

namespace Quamevik.FlightPasses
{
    internal sealed partial class FrameSample
    {
        /// <summary>
        /// Reads the integrator's per-step inputs: Mach number, the frame's gravitational
        /// acceleration and the velocity of the floating origin. Lift is always re-read lazily;
        /// drag is evaluated here when the integrator applies drag, since every part then reads it.
        /// </summary>
        private void TakeSample(FlightIntegrator current, long step)
        {
            integrator = current;
            sequence = step;
            speedRatio = (float)current.mach;
            haveLift = false;
            haveDrag = false;
            Vessel craft = current.vessel;
            Acceleration = craft.graviticAcceleration;
            // A packed vessel is moved on rails, so its bodies take no frame acceleration.
            Accelerated = !craft.packed && Acceleration != Vector3.zero;
            OriginVelocity = Krakensbane.GetFrameVelocity();
            eagerForIntegrator = current.cacheApplyDrag;
            if (eagerForIntegrator) { EvaluateDrag(); }
        }

        internal DragResponse ReadDragResponse()
        {
            if (!haveDrag) { EvaluateDrag(); }
            return dragResponse;
        }

        private void EvaluateDrag()
        {
            PhysicsGlobals globals = curveModel ?? (curveModel = PhysicsGlobals.Instance);
            dragResponse = new DragResponse(
                globals.dragCurveMultiplier.Evaluate(speedRatio),
                globals.dragCurveTail.Evaluate(speedRatio),
                globals.dragCurveTip.Evaluate(speedRatio),
                globals.dragCurveSurface.Evaluate(speedRatio),
                globals.dragCurveCdPower.Evaluate(speedRatio));
            haveDrag = true;
        }
    }
}
