/*
 * Runs per-part force, aerodynamic, mass, radiation and occlusion steps for a flight integrator,
 * plus engine surface effects and vessel center-of-mass, velocity and inertia. IntegratePart and
 * UpdateAero both advance the shared frameSample before anything reads its acceleration, origin
 * velocity or lift response, and ResetForceFrame releases it. The occlusion passes project each
 * part's drag cubes onto a plane across a direction and order the parts by depth. Walking from the
 * part furthest along that direction, each part lets the ones already handled shade it: cones for
 * convection, cylinders for sun and body. CalculateVessel fills the static poseSamples buffer in
 * one loop and reads it back in the next, so only one caller may use it at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Quamevik.FlightPasses {
    internal static partial class FlightPipeline {
        /// <summary>
        /// Per-frame sample shared by every method below. Each entry point that reads it calls
        /// Advance with the integrator and the current step first.
        /// </summary>
        private static readonly FrameSample frameSample = new();

        /// <summary>
        /// Three convection multipliers for a part. The constructor sets all three to one value,
        /// and the subsonic reset passes 1 so that every multiplier becomes neutral.
        /// </summary>
        private struct ConvectionState {
            internal double Temperature;
            internal double Coefficient;
            internal double Area;
            internal ConvectionState(double initial) {
                Temperature = Coefficient = Area = initial;
            }
        }

            /// <summary>
            /// Blends a part's convection multipliers against the first count cones, which belong
            /// to parts further upstream. For each cone, rectRect is the covered share of the
            /// part's rectangle and circCirc is the share inside the cone's shock circle. The part
            /// outside the shock keeps the running value, the shock-only band takes the shock
            /// multipliers, and the covered share takes the occlusion multipliers. For example,
            /// with a running temperature of 1, circCirc 0.6, rectRect 0.2, shock multiplier 1.5
            /// and occlusion multiplier 0.5, the result is 0.4 + 0.6 + 0.1 = 1.1.
            /// </summary>
            private static ConvectionState BlendConvection(OcclusionData target,
                OcclusionCone[] cones, int count) {
                // All three start at 1, so a part with no cones ahead of it keeps neutral
                // multipliers.
                double temperature = 1d, coefficient = 1d, area = 1d;
                var targetRect = new OcclusionRectangle(target.minExtents,
                    target.maxExtents);
                Vector3 center = target.projectedCenter;
                double centroidDot = target.centroidDot,
                    radius = target.projectedRadius;
                for (int i = 0; i < count; i++) {
                    OcclusionCone item = cones[i];
                    double rectRect = targetRect.CoveredBy(item.offset, item.extents, false);
                    // A NaN overlap counts as no cover for this cone and is logged, so the blend
                    // continues.
                    if (double.IsNaN(rectRect)) {
                        rectRect = 0d;
                        LogInvalidOverlap(target);
                    }
                    double circCirc, shockcoverage;
                    // Cover of 99% or more counts as full. This skips the circle test and leaves
                    // no shock-only band, since shockcoverage becomes 1 - 1 = 0.
                    if (rectRect >= 0.99) {
                        rectRect = circCirc = 1d;
                    } else {
                        // The shock circle widens with depth behind the cone's nose. With radius
                        // 1, nose dot 10, part centroid dot 6 and shockAngle 0.5, the result is 1
                        // + 4 * 0.5 = 3.
                        double radiusShock = item.radius +
                            ((item.shockNoseDot - centroidDot) * item.shockAngle);
                        // The offset is taken in double from the float centers, and only the
                        // squared distance is kept, so no square root is needed.
                        double x = (double)center.x - item.center.x;
                        double y = (double)center.y - item.center.y;
                        double z = (double)center.z - item.center.z;
                        double distance2 = x * x + y * y + z * z;
                        // A part with zero projected radius is treated as a point: fully inside
                        // the shock circle or fully outside it. Otherwise the circle-on-circle
                        // overlap is used.
                        circCirc = (radius == 0d ?
                              (distance2 >= radiusShock * radiusShock ?
                            0d : 1d) :
                            OcclusionData.AreaOfIntersection(radiusShock, radius,
                            distance2));
                    }
                    // preceding is the share outside the shock circle, which carries the earlier
                    // cones' result forward unchanged.
                    double preceding = 1d - circCirc;
                    shockcoverage = circCirc - rectRect;
                    temperature = (preceding * temperature) +
                        (shockcoverage * item.shockConvectionTempMult) +
                        (rectRect * item.occludeConvectionTempMult);
                    coefficient = (preceding * coefficient) +
                        (shockcoverage * item.shockConvectionCoeffMult) +
                        (rectRect * item.occludeConvectionCoeffMult);
                    // Area only shrinks with rectangular cover. A covered share of 0.2 with an
                    // area multiplier of 0 scales the area by 0.8.
                    area *= (1d - rectRect) + (rectRect *
                        item.occludeConvectionAreaMult);
                    // Below 0.001 the part counts as fully hidden. The later cones are skipped,
                    // and a zero area keeps this part from becoming an occluder itself.
                    if (area < 0.001) {
                        area = 0d;
                        break;
                    }
                }
                return new() {
                    Temperature = temperature,
                    Coefficient = coefficient,
                    Area = area,
                };
            }

            /// <summary>
            /// Pushes a part's accumulated force, torque and positioned forces into its rigidbody
            /// and then clears them. The clear happens even when there is no rigidbody, so forces
            /// gathered on a bodiless part are dropped. After the clear it runs the aerodynamic
            /// update and hands each attached child to integrator.Integrate, which walks the part
            /// tree from this part downward.
            /// </summary>
            internal static void IntegratePart(FlightIntegrator integrator, Part item) {
                // Must come before ApplyFrameAcceleration reads frameSample.
                frameSample.Advance(integrator, FlightClock.Step);
                Rigidbody rb = item.rb;
                List<Part.ForceHolder> forces = item.forces;
                if (FlightMath.HasNativeObject(rb)) {
                    ApplyFrameAcceleration(rb);
                    if (!item.force.IsZero())
                        rb.AddForce(item.force);
                    if (!item.torque.IsZero())
                        rb.AddTorque(item.torque);
                    // The order of AddForceAtPosition calls does not change the summed result.
                    for (int i = forces.Count - 1; i >= 0; i--) {
                        Part.ForceHolder holder = forces[i];
                        rb.AddForceAtPosition(holder.force, holder.pos);
                    }
                }
                // The servo body also gets the frame acceleration but none of the part's forces.
                Rigidbody servo = item.servoRb;
                if (FlightMath.HasNativeObject(servo))
                    ApplyFrameAcceleration(servo);
                // Cleared every call, so forces never carry into the next step.
                forces.Clear();
                item.force.Zero();
                item.torque.Zero();
                integrator.UpdateAerodynamics(item);
                List<Part> children = item.children;
                int numChild = children.Count;
                for (int i = 0; i < numChild; i++) {
                    Part child = children[i];
                    if (child.isAttached)
                        integrator.Integrate(child);
                }
            }

            /// <summary>
            /// Acceleration mode ignores the body's mass, so every body gets the same frame
            /// acceleration.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void ApplyFrameAcceleration(Rigidbody body) {
                if (frameSample.Accelerated)
                    body.AddForce(frameSample.Acceleration, ForceMode.Acceleration);
            }

            /// <summary>
            /// Recomputes the part's drag vector, pressures, angular drag, drag and body lift. The
            /// output fields are zeroed before any early return, so a part that leaves early keeps
            /// zero pressures, and zero angular drag when angularDragByFI is set. Drag direction is
            /// refreshed even for shielded parts or parts with no air or water. Forces are applied
            /// only when drag is enabled and there is flow, and a part without its own rigidbody
            /// needs cacheApplyDragToNonPhysicsParts.
            /// </summary>
            internal static void UpdateAero(FlightIntegrator integrator, Part item) {
                frameSample.Advance(integrator, FlightClock.Step);
                Rigidbody rb = item.rb;
                bool hasRb = FlightMath.HasNativeObject(rb), hasServoRb = FlightMath.HasNativeObject(item.servoRb);
                // A part without a rigidbody borrows the nearest ancestor's body. If no ancestor
                // has one, nothing is updated.
                Rigidbody body = hasRb ? rb : FindParentBody(item.parent);
                if (FlightMath.LacksNativeObject(body))
                    return;
                item.aerodynamicArea = 0d;
                item.exposedArea = integrator.CalculateAreaExposed(item);
                item.dynamicPressurekPa = 0d;
                item.submergedDynamicPressurekPa = 0d;
                if (item.angularDragByFI)
                    SetAngularDrag(item, hasRb, hasServoRb, 0f);
                // Flow speed is the body velocity plus the frame sample's origin velocity. The
                // return value is false when the speed is exactly zero.
                bool hasFlow = RefreshDragDirection(item, body.velocity +
                    frameSample.OriginVelocity);
                double submerged = item.submergedPortion;
                // The negated comparisons also return early when density or the submerged share is
                // NaN.
                if (item.ShieldedFromAirstream || (!(item.atmDensity > 0d) && !(submerged > 0d)))
                    return;
                if (!item.dragCubes.none)
                    SetDragCubeDrag(item.dragCubes, item.dragVectorDirLocal);
                item.aerodynamicArea = integrator.CalculateAerodynamicArea(item);
                if (!integrator.cacheApplyDrag || !hasFlow ||
                    ((object)body != item.rb && !integrator.cacheApplyDragToNonPhysicsParts))
                    return;
                // dry is the share of the part in air. wet accumulates the angular-drag factor,
                // and with no water it stays 0 until the angular-drag step replaces it.
                double dry = 1d, wet = 0d;
                bool inWater = integrator.currentMainBody.ocean && submerged > 0d;
                if (inWater) {
                    item.dynamicPressurekPa = item.atmDensity;
                    // Ocean density is scaled by 1000 to give the submerged pressure base.
                    double wetPressure = integrator.currentMainBody.oceanDensity * 1000d;
                    item.submergedDynamicPressurekPa = wetPressure;
                    if (submerged >= 1d) {
                        dry = 0d;
                        wet = wetPressure * integrator.cacheBuoyancyWaterAngularDragScalar *
                            item.waterAngularDragMultiplier;
                    } else {
                        // For a quarter submerged, dry is 0.75. wet is then 0.75 times the static
                        // pressure plus 0.25 times the scaled water pressure.
                        dry = 1d - submerged;
                        wet = (item.staticPressureAtm * dry) +
                            (submerged * wetPressure * integrator.cacheBuoyancyWaterAngularDragScalar *
                            item.waterAngularDragMultiplier);
                    }
                } else {
                    item.dynamicPressurekPa = item.atmDensity;
                }
                // Both pressures are scaled by 0.0005 times squared speed. At 200 m/s the rate is
                // 20, so a density of 1.2 becomes 24.
                double rate = 0.0005 * item.dragVectorSqrMag;
                item.dynamicPressurekPa *= rate;
                item.submergedDynamicPressurekPa *= rate;
                // Angular drag is written only to a part that owns its rigidbody.
                if (hasRb && item.angularDragByFI) {
                    double ratedAtmospheric = item.dynamicPressurekPa * 0.009869232667160128;
                    // In water, the pressure-derived terms add onto the wet value built earlier,
                    // weighted by dry and by the submerged share.
                    if (inWater) {
                        wet += ratedAtmospheric * dry;
                        wet += item.submergedDynamicPressurekPa *
                            0.009869232667160128 *
                            integrator.cacheBuoyancyWaterAngularDragScalar *
                            item.waterAngularDragMultiplier * submerged;
                    } else {
                        wet = ratedAtmospheric;
                    }
                    // wet is clamped at zero so the angular drag is never negative.
                    if (wet < 0d)
                        wet = 0d;
                    SetAngularDrag(item, true, hasServoRb, item.angularDrag * (float)wet *
                        integrator.cacheAngularDragMultiplier);
                }
                // Drag scales by the dry share only. Lift receives the submerged share as its wet
                // argument.
                ApplyTranslationalDrag(integrator, item, body, dry);
                ApplyBodyLift(integrator, item, body, inWater, dry, submerged);
            }

            /// <summary>
            /// Walks up the parent chain and returns the first native rigidbody found, or null when
            /// no ancestor has one.
            /// </summary>
            private static Rigidbody FindParentBody(Part parent) {
                while (FlightMath.HasNativeObject(parent)) {
                    Rigidbody rb = parent.rb;
                    if (FlightMath.HasNativeObject(rb))
                        return rb;
                    parent = parent.parent;
                }
                return null;
            }

            /// <summary>
            /// Stores the velocity, its squared length and its magnitude on the part, and resets
            /// dragScalar. The local direction is negated, so it points against the motion in the
            /// part's own frame.
            /// </summary>
            private static bool RefreshDragDirection(Part item, Vector3 velocity) {
                item.dragVector = velocity;
                item.dragVectorSqrMag = velocity.sqrMagnitude;
                item.dragScalar = 0f;
                // An exact zero is caught here so the division below never runs with a zero
                // length. The direction fields are cleared and false is returned.
                if (item.dragVectorSqrMag == 0f) {
                    item.dragVectorMag = 0f;
                    item.dragVectorDir = default;
                    item.dragVectorDirLocal = default;
                    return false;
                }
                item.dragVectorMag = Mathf.Sqrt(item.dragVectorSqrMag);
                Vector3 dir = velocity / item.dragVectorMag;
                item.dragVectorDir = dir;
                item.dragVectorDirLocal = -item.partTransform.InverseTransformDirection(dir);
                return true;
            }

            /// <summary>
            /// Writes the same drag to the main body and to the servo body, each only when its flag
            /// is set.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void SetAngularDrag(Part item, bool main, bool servo, float drag) {
                if (main)
                    item.rb.angularDrag = drag;
                if (servo)
                    item.servoRb.angularDrag = drag;
            }

            /// <summary>
            /// dragScalar is pressure times drag coefficient times dry share times the global
            /// multiplier. With pressure 24, coefficient 0.5, dry 0.75 and multiplier 1 it is 9. A
            /// zero or NaN coefficient leaves dragScalar at 0 and applies nothing.
            /// </summary>
            private static void ApplyTranslationalDrag(FlightIntegrator integrator,
                Part item, Rigidbody body, double dry) {
                double coefficient = integrator.CalculateDragValue(item) *
                    integrator.pseudoReDragMult;
                if (coefficient == 0d || double.IsNaN(coefficient)) {
                    item.dragScalar = 0f;
                    return;
                }
                item.dragScalar = (float)(item.dynamicPressurekPa * coefficient * dry) *
                    integrator.cacheDragMultiplier;
                // The same setting picks acceleration mode for both drag and lift.
                ForceMode mode = integrator.cacheDragUsesAcceleration ?
                    ForceMode.Acceleration : ForceMode.Force;
                integrator.ApplyAeroDrag(item, body, mode);
            }

            /// <summary>
            /// Sets bodyLiftScalar from the multipliers and pressure and applies lift when it is
            /// nonzero. Lift is skipped entirely for parts with a lift module, or when an
            /// unattached-only provider is currently lifting. In water the pressure is the dry
            /// share of the air pressure plus the wet share of the submerged pressure times
            /// submergedLiftScalar.
            /// </summary>
            private static void ApplyBodyLift(FlightIntegrator integrator, Part item,
                Rigidbody body, bool inWater, double dry, double wet) {
                if (item.hasLiftModule || (item.bodyLiftOnlyUnattachedLiftActual &&
                    (object)item.bodyLiftOnlyProvider != null &&
                    item.bodyLiftOnlyProvider.IsLifting))
                    return;
                double bodyFactor = item.bodyLiftMultiplier *
                    integrator.cacheBodyLiftMultiplier * frameSample.ReadLiftResponse();
                double pressure = inWater ?
                    (item.dynamicPressurekPa * dry) +
                    (item.submergedDynamicPressurekPa * item.submergedLiftScalar * wet) :
                    item.dynamicPressurekPa;
                item.bodyLiftScalar = (float)(bodyFactor * pressure);
                if (item.bodyLiftScalar == 0f)
                    return;
                // Lift is applied only when the drag cubes report a nonzero, valid lift force.
                Vector3 liftForce = item.DragCubes.LiftForce;
                if (liftForce != Vector3.zero && !liftForce.IsInvalid()) {
                    ForceMode mode = integrator.cacheDragUsesAcceleration ?
                        ForceMode.Acceleration : ForceMode.Force;
                    integrator.ApplyAeroLift(item, body, mode);
                }
            }

            /// <summary>
            /// Releases the integrator held by the shared frame sample.
            /// </summary>
            internal static void ResetForceFrame() =>
                frameSample.ReleaseIntegrator();

            /// <summary>
            /// Runs two passes over the vessel. Every part's resourceMass is set in the thermal
            /// pass before the rigid pass adds up the resource masses of child parts.
            /// </summary>
            internal static void ApplyMassDistribution(FlightIntegrator integrator) {
                List<Part> roster = integrator.vessel.parts;
                int last = roster.Count - 1;
                for (int i = last; i >= 0; i--)
                    RefreshThermalMass(integrator, roster[i]);
                for (int i = last; i >= 0; i--)
                    RefreshRigidMass(roster[i]);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void RefreshThermalMass(FlightIntegrator integrator, Part part) {
                List<PartResource> resources = part._resources.dict.list;
                double resourceMass = 0d;
                double resourceThermal = 0d;
                for (int i = resources.Count - 1; i >= 0; i--) {
                    PartResource resource = resources[i];
                    PartResourceDefinition definition = resource.info;
                    double massValue = resource.amount * definition._density;
                    resourceMass += massValue;
                    resourceThermal += massValue * definition._specificHeatCapacity;
                }
                part.resourceMass = (float)resourceMass;
                part.resourceThermalMass = resourceThermal;
                double partThermal = part.mass * integrator.cacheStandardSpecificHeatCapacity *
                    part.thermalMassModifier;
                part.thermalMass = partThermal + resourceThermal;
                // Called while thermalMass still holds the full total, before the skin share is
                // removed.
                integrator.SetSkinThermalMass(part);
                // The 0.1 floor keeps the reciprocal finite, even when the skin takes all of the
                // thermal mass.
                double reduced = Math.Max(part.thermalMass - part.skinThermalMass, 0.1);
                part.thermalMass = reduced;
                part.thermalMassReciprocal = 1d / reduced;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void RefreshRigidMass(Part part) {
                Rigidbody body = part.rb;
                if (FlightMath.LacksNativeObject(body)) {
                    part.physicsMass = 0d;
                    return;
                }
                AvailablePart info = part.partInfo;
                List<Part> children = part.children;
                float attached = children.Count == 0 ? 0f : SumAttachedMass(children);
                float total = part.mass + part.resourceMass + attached;
                float floor = info.MinimumMass;
                if (total < floor)
                    total = floor;
                part.physicsMass = total;
                if (part.packed)
                    return;
                Rigidbody servo = part.servoRb;
                bool hasServo = FlightMath.HasNativeObject(servo);
                float rigid = Mathf.Max(info.MinimumRBMass, total);
                if (hasServo)
                    rigid *= 0.5f;
                // The body mass is rewritten only when it differs by more than one millionth of
                // the target, for example 2e-6 for a mass of 2.
                if (Math.Abs(body.mass - rigid) > rigid / 1000000f) {
                    body.mass = rigid;
                    if (hasServo)
                        servo.mass = rigid;
                }
                // The center of mass is assigned only when it changed.
                Vector3 com = part.CoMOffset;
                if (body.centerOfMass != com)
                    body.centerOfMass = com;
            }

            /// <summary>
            /// Recursively sums the mass and resources of children without rigidbodies, and of
            /// their children. Any child with its own body is skipped along with its whole subtree,
            /// since that child carries its own mass.
            /// </summary>
            private static float SumAttachedMass(List<Part> children) {
                float total = 0f;
                for (int i = children.Count - 1; i >= 0; i--) {
                    Part child = children[i];
                    if (FlightMath.HasNativeObject(child.rb))
                        continue;
                    List<Part> grandchildren = child.children;
                    float nested = grandchildren.Count == 0 ?
                        0f : SumAttachedMass(grandchildren);
                    total += child.mass + child.resourceMass + nested;
                }
                return total;
            }

            /// <summary>
            /// Resets a part's flux fields and sets its emission and absorption scalars. Then, for
            /// direct sun and for body flux, it adds absorbed flux times visible area. The exposed
            /// background temperature blends by convectionTempMultiplier, so it uses whatever the
            /// convection pass last wrote. Parts without drag cubes, shielded parts, and frames
            /// with neither sun nor body flux keep zero sun flux, and bodyFlux keeps its raw value.
            /// </summary>
            internal static void PrepareRadiation(FlightIntegrator integrator, PartThermalData data) {
                Part part = data.part;
                double radiationFactor = integrator.cacheRadiationFactor * 0.001;
                double body = integrator.bodyEmissiveFlux + integrator.bodyAlbedoFlux;
                data.expFlux = data.unexpFlux = 0d;
                data.sunFlux = 0d;
                data.bodyFlux = body;
                data.emissScalar = part.emissiveConstant * radiationFactor;
                data.absorbScalar = part.absorptiveConstant * radiationFactor;
                double unexposed = integrator.backgroundRadiationTemp;
                data.brtUnexposed = unexposed;
                data.brtExposed = FlightMath.BlendClamped(unexposed,
                    integrator.backgroundRadiationTempExposed, data.convectionTempMultiplier);
                if (part.DragCubes.None || part.ShieldedFromAirstream)
                    return;
                bool sunlit = integrator.vessel.directSunlight;
                bool bodyLit = body > 0d;
                if (!(sunlit || bodyLit))
                    return;
                // Radiative area outside the exposed skin fraction, used as the limit for interior
                // absorption.
                double innerArea = part.radiativeArea * (1d - part.skinExposedAreaFrac);
                if (sunlit) {
                    double area = integrator.GetSunArea(data);
                    if (area > 0d) {
                        double raw = data.absorbScalar * integrator.solarFlux;
                        data.sunFlux = raw;
                        // Maps the dot product from -1..1 to 0..1, so a perpendicular flow gives
                        // 0.5. Unexposed parts use 0.
                        double exposure = data.exposed ?
                            (Vector3d.Dot(integrator.sunVector, integrator.nVel) + 1d) * 0.5d : 0d;
                        AddRadiantFlux(data, part, area, raw, exposure, innerArea);
                    }
                }
                if (bodyLit) {
                    double area = integrator.GetBodyArea(data);
                    if (area > 0d) {
                        // bodyFlux is overwritten with the absorbed value, replacing the raw flux
                        // set earlier.
                        double raw = FlightMath.BlendClamped(0d, data.bodyFlux,
                            integrator.densityThermalLerp) * data.absorbScalar;
                        data.bodyFlux = raw;
                        double exposure = data.exposed ?
                            (Vector3.Dot(-integrator.vessel.upAxis, integrator.nVel) + 1d) * 0.5d : 0d;
                        AddRadiantFlux(data, part, area, raw, exposure, innerArea);
                    }
                }
            }

            /// <summary>
            /// For an unexposed part, all absorbed flux goes to expFlux. Otherwise the visible area
            /// is split into skin and interior shares. With area 4, skin area 3, exposure 0.5 and
            /// inner area 2, the skin share is 1.5 and the interior share is min(2.5, 1) = 1. The
            /// remaining 1.5 absorbs nothing.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void AddRadiantFlux(PartThermalData data, Part part, double area,
                double flux, double exposure, double innerArea) {
                if (!data.exposed) {
                    data.expFlux += flux * area;
                    return;
                }
                double skinArea = Math.Min(area, part.skinExposedArea * exposure);
                double interiorArea = Math.Min(area - skinArea, innerArea * (1d - exposure));
                data.expFlux += flux * skinArea;
                data.unexpFlux += flux * interiorArea;
            }

            /// <summary>
            /// Projects toward the sun, using the multiplier written by EvaluateSolarVisibility.
            /// </summary>
            internal static double SolarProjectedArea(FlightIntegrator integrator, PartThermalData data) =>
                ProjectedDragArea(data.part, integrator.sunVector, data.sunAreaMultiplier);

            /// <summary>
            /// Projects toward the body below the vessel, using the multiplier written by
            /// EvaluateBodyVisibility.
            /// </summary>
            internal static double BodyProjectedArea(FlightIntegrator integrator, PartThermalData data) =>
                ProjectedDragArea(data.part, -integrator.vessel.upAxis, data.bodyAreaMultiplier);

            /// <summary>
            /// Turns the direction into part space and, for each axis, picks the positive or
            /// negative face area by sign, weighted by the component's size. For local (0.6, 0,
            /// -0.8) this gives projected[0] * 0.6 + projected[5] * 0.8, scaled by the multiplier.
            /// Returns 0 when there are no drag cubes.
            /// </summary>
            private static double ProjectedDragArea(Part part, Vector3 direction,
                double multiplier) {
                DragCubeList cubes = part.DragCubes;
                if (cubes.None)
                    return 0d;
                Vector3 local = part.partTransform.InverseTransformDirection(direction);
                float[] projected = cubes.areaOccluded;
                double total = 0d;
                if (local.x > 0f) total += projected[0] * local.x;
                else total += projected[1] * -local.x;
                if (local.y > 0f) total += projected[2] * local.y;
                else total += projected[3] * -local.y;
                if (local.z > 0f) total += projected[4] * local.z;
                else total += projected[5] * -local.z;
                return total * multiplier;
            }

            /// <summary>
            /// Drives an engine's surface effect from its thrust fraction times fxMax, scaled down
            /// with distance to the surface hit. The effect is stopped when there is no thrust,
            /// when the vessel is too high, when the nozzle is below sea level, or when no surface
            /// is found.
            /// </summary>
            internal static void UpdateSurfaceFx(ModuleSurfaceFX module) {
                if (!HighLogic.LoadedSceneIsFlight || !GameSettings.SURFACE_FX)
                    return;
                IThrustProvider provider = module.engineModule;
                module.fxScale = provider == null ? 0f :
                    (provider.GetCurrentThrust() / provider.GetMaxThrust()) * module.fxMax;
                Vessel craft = module.vessel;
                // The height limit is 2.5 times vessel size plus reach. A size magnitude of 10 and
                // maxDistance of 10 give 50.
                if (module.fxScale <= 0f || craft.radarAltitude >
                    (craft.vesselSize.magnitude + module.maxDistance) * 2.5f) {
                    StopSurfaceFx(module);
                    return;
                }
                CelestialBody body = craft.mainBody;
                Transform nozzle = module.trf;
                Vector3 origin = nozzle.position;
                // Only bodies with an ocean measure the nozzle's altitude. A negative value means
                // the nozzle is under sea level.
                float terrain = body.ocean ? FlightGlobals.getAltitudeAtPos(origin, body) : 0f;
                if (terrain < 0f) {
                    StopSurfaceFx(module);
                    return;
                }
                Vector3 direction = nozzle.forward;
                // The hit flag and hit info are stored on the module, where FindSurface reads
                // them.
                module.raycastHit = Physics.Raycast(origin, direction, out module.hitInfo,
                    module.maxDistance, 1073774592);
                if (!FindSurface(module, craft, origin, direction, terrain)) {
                    StopSurfaceFx(module);
                    return;
                }
                // Falloff curve: distance 5 of 10 with falloff 2 gives 0.5 squared, or 0.25.
                module.scaledDistance = Mathf.Pow(1f - (module.distance /
                    module.maxDistance), module.falloff);
                module.ScaledFX = module.fxScale * module.scaledDistance;
                module.rDir = module.point - origin;
                // Vsrf is the nozzle-to-hit vector flattened onto the surface, normalized and
                // scaled by thrust.
                module.Vsrf = Vector3.ProjectOnPlane(module.rDir, module.normal).normalized *
                    module.fxScale;
                module.UpdateSrfFX(module.hitInfo);
            }

            /// <summary>
            /// Uses the ray hit unless it lies below sea level on an ocean body. Colliders tagged
            /// as wheel pistons reject the hit, and pad-tagged colliders select the pad effect.
            /// Without a usable hit, an ocean body gets a flat sea plane: the distance along the
            /// nozzle is height divided by the cosine to straight down. For height 6 and slope 0.5
            /// that is 12, which must not exceed maxDistance.
            /// </summary>
            private static bool FindSurface(ModuleSurfaceFX module, Vessel craft,
                Vector3 origin, Vector3 direction, float height) {
                bool ocean = craft.mainBody.ocean;
                RaycastHit hit = module.hitInfo;
                if (module.raycastHit &&
                    (!ocean || FlightGlobals.GetSqrAltitude(hit.point,
                    craft.mainBody) >= 0d)) {
                    Collider collider = hit.collider;
                    if (collider.CompareTag("LaunchpadFX"))
                        module.hit = ModuleSurfaceFX.SurfaceType.Pad;
                    else if (collider.CompareTag("Wheel_Piston_Collider"))
                        return false;
                    else module.hit = ModuleSurfaceFX.SurfaceType.Terrain;
                    module.point = hit.point;
                    module.normal = hit.normal;
                    module.distance = hit.distance;
                    return true;
                }
                if (!ocean || height > module.maxDistance)
                    return false;
                Vector3d up = craft.upAxis;
                float slope = Vector3.Dot(direction, -up);
                // The negated test rejects nozzles pointing level or upward, and NaN.
                if (!(slope > 0f))
                    return false;
                float factor = height / slope;
                if (!(factor >= 0f) || !(factor <= module.maxDistance))
                    return false;
                module.normal = up;
                module.distance = factor;
                module.point = origin + (direction * factor);
                module.hit = ModuleSurfaceFX.SurfaceType.Ocean;
                return true;
            }

            /// <summary>
            /// Clears the surface state and detaches the module from its current effect, if any.
            /// </summary>
            private static void StopSurfaceFx(ModuleSurfaceFX module) {
                module.hit = ModuleSurfaceFX.SurfaceType.None;
                module.Vsrf = default;
                module.ScaledFX = 0f;
                module.srfFXnext = null;
                module.padFX = null;
                if ((object)module.srfFX == null)
                    return;
                module.srfFX.RemoveSource(module);
                module.srfFX = null;
            }

            /// <summary>
            /// Below Mach 1, all parts are reset to neutral multipliers once, on the transition.
            /// Above it, parts are walked from the most forward, each is blended against the cones
            /// kept so far, and any part left with convective area becomes a new cone. The order is
            /// prepared before the zero-count check so that projections stay current.
            /// </summary>
            internal static void EvaluateConvectionVisibility(FlightIntegrator flight) {
                if (flight.mach <= 1d) {
                    if (!flight.wasMachConvectionEnabled)
                        return;
                    for (int i = 0; i < flight.partThermalDataCount; i++)
                        WriteConvection(flight.partThermalDataList[i],
                            new ConvectionState(1d));
                    flight.wasMachConvectionEnabled = false;
                    return;
                }
                // Set before any processing so that the next subsonic frame performs the reset.
                flight.wasMachConvectionEnabled = true;
                EnsureThermalGraph(flight);
                List<OcclusionData> parts = flight.occlusionConv;
                PrepareVisibilityOrder(flight, parts, flight.nVel);
                int count = flight.partThermalDataCount;
                if (count == 0)
                    return;
                OcclusionCone[] cones = flight.occludersConvection;
                // Each cone's shockAngle is passed through this per-thread table after Setup, and
                // BlendConvection uses the table's value.
                ShockTangentCache table = ShockTangentCache.ForThread;
                flight.occludersConvectionCount = 0;
                // Example at mach 4: sqrtMach is 2, omega is asin(0.5) = 0.5236 rad, delta is
                // 0.7957 * (1 - 1/8) = 0.6962.
                double mach = flight.mach, sqrtMach = Math.Sqrt(mach),
                    omega = Math.Asin(1d / sqrtMach),
                    delta = 0.7957 * (1d - (1d / (mach * sqrtMach)));
                for (int i = count - 1; i >= 0; i--) {
                    OcclusionData sample = parts[i];
                    int kept = flight.occludersConvectionCount;
                    ConvectionState blended = BlendConvection(sample, cones, kept);
                    WriteConvection(sample.ptd, blended);
                    // Only parts that keep some area shade the parts behind them, so fully hidden
                    // parts never occlude.
                    if (blended.Area > 0d) {
                        OcclusionCone cone = sample.convCone;
                        cone.Setup(sample, sqrtMach, omega, delta);
                        cone.shockAngle = table.Get(cone.shockAngle);
                        cones[kept] = cone;
                        flight.occludersConvectionCount = kept + 1;
                    }
                }
            }

            /// <summary>
            /// Copies the blended state into the thermal data that PrepareRadiation and convection
            /// read.
            /// </summary>
            private static void WriteConvection(PartThermalData data,
                ConvectionState state) {
                data.convectionCoeffMultiplier = state.Coefficient;
                data.convectionAreaMultiplier = state.Area;
                data.convectionTempMultiplier = state.Temperature;
            }

            /// <summary>
            /// Uses the sun direction and no body flag when testing rectangle cover.
            /// </summary>
            internal static void EvaluateSolarVisibility(FlightIntegrator flight) =>
                EvaluateRadiantVisibility(flight, flight.occlusionSun, flight.occludersSun,
                    flight.sunVector, false);

            /// <summary>
            /// Uses the direction opposite the vessel's up axis and passes true as the body flag to
            /// the cover test.
            /// </summary>
            internal static void EvaluateBodyVisibility(FlightIntegrator flight) =>
                EvaluateRadiantVisibility(flight, flight.occlusionBody, flight.occludersBody,
                    -flight.vessel.upAxis, true);

            /// <summary>
            /// A part's exposure is 1 minus the covered shares from every cylinder already kept.
            /// Covers of 0.3 and 0.5 leave 0.2. A NaN cover is logged and ignored. Exposure below
            /// 0.001 becomes 0 and ends the scan. Parts still exposed are added as cylinders for
            /// the parts further along.
            /// </summary>
            private static void EvaluateRadiantVisibility(FlightIntegrator flight,
                List<OcclusionData> parts, OcclusionCylinder[] visible, Vector3d direction,
                bool body) {
                EnsureThermalGraph(flight);
                PrepareVisibilityOrder(flight, parts, direction);
                int kept = 0;
                for (int i = flight.partThermalDataCount - 1; i >= 0; i--) {
                    OcclusionData sample = parts[i];
                    OcclusionRectangle rect = new(sample.minExtents,
                        sample.maxExtents);
                    double exposure = 1d;
                    for (int occluder = 0; occluder < kept; occluder++) {
                        OcclusionCylinder item = visible[occluder];
                        double rectRect = rect.CoveredBy(item.offset, item.extents,
                            body);
                        if (double.IsNaN(rectRect))
                            LogInvalidOverlap(sample);
                        else exposure -= rectRect;
                        if (exposure < 0.001) {
                            exposure = 0d;
                            break;
                        }
                    }
                    if (body) sample.ptd.bodyAreaMultiplier = exposure;
                    else sample.ptd.sunAreaMultiplier = exposure;
                    if (exposure <= 0d)
                        continue;
                    OcclusionCylinder next = body ? sample.bodyCyl : sample.sunCyl;
                    next.Setup(sample);
                    visible[kept++] = next;
                }
            }

            /// <summary>
            /// Rebuilds the thermal graph when the thermal data count no longer matches its list,
            /// before the lists are indexed by that count.
            /// </summary>
            private static void EnsureThermalGraph(FlightIntegrator flight) {
                if (flight.partThermalDataCount != flight.partThermalDataList.Count) {
                    flight.recreateThermalGraph = true;
                    flight.CheckThermalGraph();
                }
            }

            /// <summary>
            /// Reprojects every part and checks that maximumDot rises with index. The loops that
            /// count down then handle the part furthest along the direction first. Any pair out of
            /// order triggers a sort by OcclusionData's own ordering.
            /// </summary>
            private static void PrepareVisibilityOrder(FlightIntegrator flight,
                List<OcclusionData> parts, Vector3d direction) {
                var plane = new OcclusionProjection.Plane(
                    FlightMath.ProjectionRotation(direction, Vector3d.up));
                bool rescheduled = false;
                double previous = double.PositiveInfinity;
                for (int i = flight.partThermalDataCount - 1; i >= 0; i--) {
                    OcclusionData sample = parts[i];
                    RebuildProjectedEnvelope(sample, direction, plane);
                    double dot = sample.maximumDot;
                    rescheduled |= previous < dot;
                    previous = dot;
                }
                if (rescheduled)
                    parts.Sort();
            }

            /// <summary>
            /// Logs only when the temperature-error log setting is on.
            /// </summary>
            private static void LogInvalidOverlap(OcclusionData part) {
                if (GameSettings.FI_LOG_TEMP_ERROR)
                    Debug.LogError("[FlightIntegrator]: For part " +
                        part.ptd.part.name + ", rectRect is NaN");
            }

            /// <summary>
            /// Projects the part's weighted drag cube box across the sightline and stores its depth
            /// range, its rectangle and its centroid depth. The projected center is the anchor
            /// minus its component along the sightline. projectedRadius is the radius of a circle
            /// with the cross-sectional area, so an area of pi gives 1. Parts or transforms missing
            /// a native object keep their previous values.
            /// </summary>
            private static void RebuildProjectedEnvelope(OcclusionData sample, Vector3d sightline,
                in OcclusionProjection.Plane projection) {
                Part part = sample.part;
                if (FlightMath.LacksNativeObject(part))
                    return;
                Transform transform = part.partTransform;
                if (FlightMath.LacksNativeObject(transform))
                    return;
                DragCubeList cubes = part.DragCubes;
                Vector3 center = cubes.WeightedCenter;
                Matrix4x4 pose = transform.localToWorldMatrix;
                OcclusionProjection.Bounds envelope = OcclusionProjection.Project(in pose,
                    center, cubes.WeightedSize, sightline, in projection);
                Vector3d origin = OcclusionProjection.WorldAnchor(in pose, center);
                double depth = Vector3d.Dot(origin, sightline);
                Vector2 mn = new((float)envelope.MinX, (float)envelope.MinZ),
                    mx = new((float)envelope.MaxX, (float)envelope.MaxZ),
                    half = (mx - mn) * 0.5f;
                double area = cubes.CrossSectionalArea;
                sample.boundsCenter = center;
                sample.minimumDot = envelope.MinDepth;
                sample.maximumDot = envelope.MaxDepth;
                sample.centroidDot = depth;
                sample.projectedCenter = origin - (depth * sightline);
                sample.minExtents = mn;
                sample.maxExtents = mx;
                sample.extents = half;
                sample.center = mn + half;
                sample.projectedArea = area;
                sample.projectedRadius = Math.Sqrt(area / Math.PI);
                sample.invFineness = cubes.TaperDot;
                sample.maxWidthDepth = cubes.Depth;
            }

            /// <summary>
            /// Uses the loaded-vessel path when possible. Unloaded vessels, or vessels whose bodies
            /// add up to no mass, fall back to the recovery path. Both paths mark the first stats
            /// run complete.
            /// </summary>
            internal static void CalculateVessel(VesselPrecalculate state) {
                Vessel craft = state.vessel;
                if (!craft.loaded || !UpdateLoadedVessel(craft))
                    RecoverVesselState(craft, state);
                state.firstStatsRunComplete = true;
            }

            /// <summary>
            /// Gathers each part with a rigidbody, mass-weighting its center of mass, velocity, and
            /// angular velocity rotated into the reference frame. It returns false when the total
            /// mass is not positive, so the caller falls back. A second loop over the same samples
            /// adds each body's inertia about the vessel's center of mass.
            /// </summary>
            private static bool UpdateLoadedVessel(Vessel craft) {
                List<Part> roster = craft.Parts;
                int count = roster.Count;
                Transform reference = craft.ReferenceTransform;
                var localPose = new ReferenceFrame(reference.worldToLocalMatrix);
                QuaternionD releaseFrame = QuaternionD.Inverse(reference.rotation);
                // Packed vessels sync physics transforms first, so the positions read below are
                // current.
                if (craft.packed && count > 0)
                    Physics.SyncTransforms();
                // Grows by a quarter beyond need. A 400-part vessel gets 500 slots.
                if (poseSamples.Length < count)
                    poseSamples = new PoseSample[count + count / 4];
                Vector3d weighted = default, linear = default, angular = default;
                double mass = 0d;
                int collected = 0;
                for (int i = count - 1; i >= 0; i--) {
                    Part part = roster[i];
                    Rigidbody body = part.rb;
                    if (FlightMath.LacksNativeObject(body))
                        continue;
                    Transform transform = part.partTransform;
                    Vector3d origin = transform.position;
                    QuaternionD orientation = transform.rotation;
                    // Slot keeps the roster index so that the inertia loop can find the part
                    // again.
                    poseSamples[collected++] = new PoseSample(i, origin, orientation);
                    double share = part.physicsMass;
                    // The part's world center of mass is its position plus its rotated CoMOffset.
                    weighted += (origin + orientation * (Vector3d)part.CoMOffset) * share;
                    linear += (Vector3d)body.velocity * share;
                    angular += releaseFrame * (Vector3d)body.angularVelocity * share;
                    mass += share;
                }
                // The negated test also treats a NaN mass as no mass.
                if (!(mass > 0d))
                    return false;
                double scale = 1d / mass;
                craft.totalMass = mass;
                craft.CoMD = weighted * scale;
                craft.rb_velocityD = linear * scale;
                craft.velocityD = craft.rb_velocityD + Krakensbane.GetFrameVelocity();
                craft.CoM = (Vector3)craft.CoMD;
                craft.localCoM = craft.vesselTransform.InverseTransformPoint(craft.CoM);
                craft.rb_velocity = (Vector3)craft.rb_velocityD;
                Vector3d spin = angular * scale;
                craft.angularVelocityD = spin;
                craft.angularVelocity = (Vector3)spin;
                // A packed vessel with no spin skips the inertia pass and clears MOI and angular
                // momentum.
                if (craft.packed && spin == Vector3d.zero) {
                    ClearInertia(craft);
                    return true;
                }
                VesselInertia inertia = default;
                Vector3d center = craft.CoMD;
                for (int i = 0; i < collected; i++) {
                    ref PoseSample sample = ref poseSamples[i];
                    Part part = roster[sample.Slot];
                    Rigidbody body = part.rb;
                    QuaternionD orientation = releaseFrame * sample.Rotation *
                        (QuaternionD)body.inertiaTensorRotation;
                    Vector3 tensor = body.inertiaTensor;
                    // The inertia pass floors mass at minimumRBMass, unlike the center-of-mass
                    // pass, which uses physicsMass as it stands.
                    double share = Math.Max(part.partInfo.minimumRBMass, part.physicsMass);
                    Vector3d offset = sample.Origin - center;
                    // The offset from the center of mass is rotated into the reference transform's
                    // local frame.
                    localPose.Rotate(ref offset);
                    inertia.AddBody(tensor, orientation, share, offset);
                }
                // Angular momentum is each diagonal inertia term times the matching spin
                // component.
                craft.MOI = inertia.Diagonal;
                craft.angularMomentum = new Vector3((float)(inertia.X * spin.x),
                    (float)(inertia.Y * spin.y), (float)(inertia.Z * spin.z));
                return true;
            }

            /// <summary>
            /// Sets the center of mass from the stored or orbital position. Velocities come from
            /// the root body's point velocity when a body exists, and are zero otherwise. Inertia
            /// is always cleared.
            /// </summary>
            private static void RecoverVesselState(Vessel craft, VesselPrecalculate state) {
                craft.CoMD = RecoverCenter(craft, state);
                craft.CoM = (Vector3)craft.CoMD;
                Part root = craft.rootPart;
                Rigidbody body = FlightMath.HasNativeObject(root) ? root.rb : null;
                if (FlightMath.HasNativeObject(body)) {
                    Vector3 motion = body.GetPointVelocity(craft.CoM);
                    craft.rb_velocity = motion;
                    craft.rb_velocityD = motion;
                    craft.velocityD = (Vector3d)motion + Krakensbane.GetFrameVelocity();
                    Vector3 spin = Quaternion.Inverse(craft.ReferenceTransform.rotation) *
                        body.angularVelocity;
                    craft.angularVelocity = spin;
                    craft.angularVelocityD = spin;
                } else {
                    craft.rb_velocity = default;
                    craft.rb_velocityD = default;
                    craft.velocityD = default;
                    craft.angularVelocity = default;
                    craft.angularVelocityD = default;
                }
                ClearInertia(craft);
            }

            /// <summary>
            /// An unpacked vessel uses its transform. A packed vessel that is landed or splashed
            /// uses the stored surface pose. Any other packed vessel uses its orbit position
            /// relative to the main body.
            /// </summary>
            private static Vector3d RecoverCenter(Vessel craft, VesselPrecalculate state) {
                if (!craft.packed)
                    return craft.vesselTransform.TransformPoint(craft.localCoM);
                if (craft.LandedOrSplashed)
                    return state.worldSurfacePos + state.worldSurfaceRot * (Vector3d)craft.localCoM;
                OrbitDriver orbitDriver = craft.orbitDriver;
                // An orbit driver that is not ready is initialized and updated before its position
                // is read.
                if (!orbitDriver.Ready) {
                    orbitDriver.orbit.Init();
                    orbitDriver.updateFromParameters(false);
                }
                return craft.mainBody.position + orbitDriver.pos;
            }

            private static void ClearInertia(Vessel craft) {
                craft.MOI = default;
                craft.angularMomentum = default;
            }

            /// <summary>
            /// Shared buffer for both loops of UpdateLoadedVessel. It starts at 300 and is replaced
            /// only when a vessel has more parts.
            /// </summary>
            private static PoseSample[] poseSamples = new PoseSample[300];

            /// <summary>
            /// A part's world position and rotation captured in the first loop, with the roster
            /// index in Slot.
            /// </summary>
            private readonly struct PoseSample {
                internal readonly Vector3d Origin;
                internal readonly QuaternionD Rotation;
                internal readonly int Slot;

                internal PoseSample(int slot, Vector3d origin, QuaternionD rotation) {
                    Slot = slot;
                    Origin = origin;
                    Rotation = rotation;
                }
            }
        }
    }
