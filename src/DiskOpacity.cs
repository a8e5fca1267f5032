/*
 * Computes a per-camera opacity multiplier for the disk from two factors: how far the observer is
 * inside the disk's volume, and how deep it sits in an atmosphere by day or by night. Evaluate
 * multiplies an inside factor, blended from 1 toward insideOpacityMultiplier by InsideWeight, with
 * the factor from AtmosphereMultiplier. A multiplier equal to 1 short-circuits, so its geometry is
 * never evaluated. Validate rejects multipliers that are NaN, infinite or negative.
 */
using System;
using UnityEngine;

namespace GalacticDisk
{
    // Inside-view and atmospheric opacity fading.
    internal static class DiskOpacity
    {
        /// <summary>
        /// These names are read through reflection in Validate, so each one must name a public
        /// float field of GalaxyConfig, because the value is unboxed as float.
        /// </summary>
        internal static readonly string[] Fields =
        {
            "insideOpacityMultiplier",
            "atmosphereOpacityMultiplier",
            "atmosphereNightOpacityMultiplier"
        };
        internal static void Validate(GalaxyConfig config)
        {
            foreach (string name in Fields)
            {
                var field = typeof(GalaxyConfig).GetField(name);
                float value = (float)field.GetValue(config);
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                    throw new ArgumentException(name + " must be finite and nonnegative.");
            }
        }
        internal static float Evaluate(GalaxyConfig config, Camera camera, Vector3 cameraInGalaxy)
        {
            float inside = config.insideOpacityMultiplier == 1f ? 1f :
                Mathf.Lerp(1f, config.insideOpacityMultiplier, InsideWeight(config, cameraInGalaxy));
            if (config.atmosphereOpacityMultiplier == 1f && config.atmosphereNightOpacityMultiplier == 1f)
                return inside;
            // The observer starts as the rendering camera's position mapped from scaled space to
            // local space. In flight outside map view, the flight camera's own position is used
            // instead.
            Vector3d observer = ScaledSpace.ScaledToLocalSpace(camera.transform.position);
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && !MapView.MapIsEnabled && FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
                observer = FlightCamera.fetch.mainCamera.transform.position;
            return inside * AtmosphereMultiplier(config, observer);
        }
        internal static float InsideWeight(GalaxyConfig c, Vector3 p)
        {
            // The weight is 1 well inside the disk's volume and 0 outside it, with smooth bands at
            // the rim, the ring hole and the faces. Example: radius 100 on a non-ring gives edge
            // 10, so radial 90 weighs 1, radial 100 weighs 0.5 and radial 110 weighs 0.
            float radius = Mathf.Max(0.0001f, c.galaxyRadius);
            float radial = new Vector2(p.x, p.z).magnitude;
            // For a ring, the band is also capped at a quarter of the ring width so it cannot span
            // the hole. The floor on the next line keeps the band above zero.
            float edge = c.isRing ? Mathf.Min(radius * 0.1f, (radius - c.innerRingRadius) * 0.25f) : radius * 0.1f;
            edge = Mathf.Max(radius * 0.000001f, edge);
            float value = 1f - Smooth(radius - edge, radius + edge, radial);
            if (c.isRing && c.innerRingRadius > 0f) value *= Smooth(c.innerRingRadius - Mathf.Min(edge, c.innerRingRadius * 0.5f), c.innerRingRadius + edge, radial);
            float half = Mathf.Max(c.diskThickness * 0.5f, radius * 0.00015f);
            value *= 1f - Smooth(half * 0.8f, half * 1.2f, Mathf.Abs(p.y));
            if (!c.isRing && c.bulgeFraction > 0f)
            {
                // With a volumetric bar enabled, the bar ellipsoid also counts as inside.
                bool useBarShape = c.renderMode == DiskRenderMode.Volumetric && c.volume.enableBar;
                // The bulge ellipsoid uses three times the bulge scales. It is skipped only when a
                // volumetric bar takes the full fraction. Max lets either shape count as inside,
                // even beyond the disk's faces.
                if (!useBarShape || c.volume.barFraction < 1f)
                    value = Mathf.Max(value, Ellipsoid(p, new Vector3(c.bulgeScaleX, c.bulgeScaleY, c.bulgeScaleZ) * 3f));
                if (useBarShape && c.volume.barFraction > 0f)
                {
                    var angle = c.volume.barAngle * Mathf.Deg2Rad;
                    var barLocal = new Vector3(Mathf.Cos(angle) * p.x + Mathf.Sin(angle) * p.z, p.y, -Mathf.Sin(angle) * p.x + Mathf.Cos(angle) * p.z);
                    value = Mathf.Max(value, Ellipsoid(barLocal, new Vector3(c.volume.barLength * 0.25f, c.volume.barHeight * 0.35f, c.volume.barWidth * 0.35f) * 3f));
                }
            }
            return value;
        }
        internal static float AtmosphereMultiplier(GalaxyConfig config, Vector3d observer)
        {
            if (FlightGlobals.Bodies == null) return 1f;
            CelestialBody body = null; float envelope = 0f;
            // Picks the atmosphere the observer is deepest in. The envelope is 1 at or below the
            // surface and falls smoothly to 0 at the atmosphere's top. Example: depth 70000 and
            // altitude 35000 give 0.5.
            foreach (CelestialBody candidate in FlightGlobals.Bodies)
            {
                if (candidate == null || !candidate.atmosphere || candidate.atmosphereDepth <= 0d) continue;
                double altitude = (observer - candidate.position).magnitude - candidate.Radius;
                if (altitude >= candidate.atmosphereDepth) continue;
                float candidateEnvelope = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(altitude / candidate.atmosphereDepth)));
                if (candidateEnvelope > envelope) { body = candidate; envelope = candidateEnvelope; }
            }
            if (body == null) return 1f;
            CelestialBody star = null; double nearest = double.MaxValue;
            foreach (CelestialBody candidate in FlightGlobals.Bodies)
            {
                if (candidate == null || !candidate.isStar || candidate == body) continue;
                double distance = (candidate.position - body.position).sqrMagnitude;
                if (distance < nearest) { star = candidate; nearest = distance; }
            }
            if (star == null && Sun.Instance != null) star = Sun.Instance.sun;
            float dayness = 1f;
            if (star != null)
            {
                var bodyVector = observer - body.position; var sunVector = star.position - observer;
                double denominator = bodyVector.magnitude * sunVector.magnitude;
                // Dayness compares the local up direction with the direction to the star. Their
                // cosine is smoothed from 0 at -0.1045285 to 1 at 0.1045285, so dayness is 1 with
                // the star well above the horizon plane.
                if (denominator > 0d) dayness = Smooth(-0.1045285f, 0.1045285f, (float)(Vector3d.Dot(bodyVector, sunVector) / denominator));
            }
            // The night and day multipliers blend by dayness, then the result blends in from 1 by
            // envelope. Example: envelope 1 and dayness 0 return atmosphereNightOpacityMultiplier
            // unchanged.
            return Mathf.Lerp(1f, Mathf.Lerp(config.atmosphereNightOpacityMultiplier, config.atmosphereOpacityMultiplier, dayness), envelope);
        }
        static float Ellipsoid(Vector3 p, Vector3 axes) { return axes.x <= 0f || axes.y <= 0f || axes.z <= 0f ? 0f : 1f - Smooth(.8f, 1.2f, new Vector3(p.x / axes.x, p.y / axes.y, p.z / axes.z).magnitude); }
        /// <summary>
        /// Maps val's position between low and high to 0..1, clamps it, then applies SmoothStep.
        /// Example: low 0, high 10 and val 5 give 0.5.
        /// </summary>
        static float Smooth(float low, float high, float val) { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((val - low) / (high - low))); }
    }
}
