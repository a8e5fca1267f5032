/*
 * Builds a seeded star list for a galaxy or ring from its settings and an optional cloud field.
 * Each star goes either to the bulge, optionally a rotated bar, or to an exponential disk, where a
 * share follows spiral arms chosen by weight. Some arm stars are then moved onto a cloud region as
 * young stars. Colour is picked per component, may be overridden and is jittered, and size shrinks
 * with distance from the centre. One System.Random is drawn from in a fixed order, so adding,
 * removing or reordering a draw shifts every later star for the same seed.
 */
using System;
using UnityEngine;

namespace GalacticDisk
{
    public static class GalaxyStarGenerator
    {
        public static GalaxyStar[] Generate(GalaxySettings settings, GalaxyCloudField cloudField)
        {
            // A single generator seeded from the settings makes the output repeatable for a given
            // seed.
            var random = new System.Random(settings.seed);
            var stars = new GalaxyStar[settings.starCount];
            // Fraction of an exponential disk that lies inside the galaxy radius, so the
            // inverse CDF below samples only radii within it.
            float diskScale = settings.galaxyRadius * settings.diskScaleLengthFraction;
            float diskRMaxFraction = 1f - Mathf.Exp(-settings.galaxyRadius / diskScale);

            for (int i = 0; i < stars.Length; i++)
            {
                bool isBulge = Next(random) < settings.bulgeFraction;
                bool isArm = false;
                Vector3 position;
                Color color;
                float size;
                if (isBulge)
                {
                    if (settings.enableBar && Next(random) < settings.barFraction)
                    {
                        // The position is first set along the bar's own axis and across it, then
                        // rotated by barAngle in the horizontal xz plane.
                        float bar = BoundedGaussian(random) * settings.barLength * 0.25f;
                        float width = BoundedGaussian(random) * settings.barWidth * 0.35f;
                        float angle = settings.barAngle * Mathf.Deg2Rad;
                        position = new Vector3(Mathf.Cos(angle) * bar - Mathf.Sin(angle) * width, BoundedGaussian(random) * settings.barHeight * 0.35f, Mathf.Sin(angle) * bar + Mathf.Cos(angle) * width);
                    }
                    else
                    {
                        position = new Vector3(BoundedGaussian(random) * settings.bulgeScaleX, BoundedGaussian(random) * settings.bulgeScaleY, BoundedGaussian(random) * settings.bulgeScaleZ);
                    }
                }
                else
                {
                    // This is the inverse CDF of an exponential disk: r = -h·ln(1 − u·F). With F =
                    // 1 − e^(−R/h), u = 1 gives exactly R. For rings the same curve is shifted to
                    // start at innerRingRadius and spans the remaining width up to galaxyRadius.
                    float radius = settings.isRing ? settings.innerRingRadius - diskScale * Mathf.Log(1f - Next(random) * (1f - Mathf.Exp(-(settings.galaxyRadius - settings.innerRingRadius) / diskScale))) : -diskScale * Mathf.Log(1f - Next(random) * diskRMaxFraction);
                    // interarmFraction is the chance that a disk star is not on an arm, and with
                    // no arms every disk star is interarm.
                    isArm = settings.armCount > 0 && Next(random) >= settings.interarmFraction;
                    float angle;
                    if (isArm)
                    {
                        int arm = ChooseArm(random, settings);
                        // Arms are spaced evenly around the circle, for example 4 arms at 0, π/2,
                        // π and 3π/2, and each is then wound by the radius-dependent ArmAngle.
                        angle = arm * Mathf.PI * 2f / settings.armCount + settings.ArmAngle(radius);
                        if (settings.rendererVersion == 2 && !settings.isRing)
                        {
                            // In renderer version 2 (not rings) the angle comes entirely from
                            // GalaxyStructureV2, with a branch taken with probability 0.35 times
                            // the branch weight at this radius fraction.
                            bool branch = Next(random) < GalaxyStructureV2.BranchWeight(settings, radius / settings.galaxyRadius, arm) * 0.35f;
                            angle = GalaxyStructureV2.Angle(settings, radius, arm, branch);
                        }
                        // The spread narrows from 0.6·armWidth at concentration 0 to 0.05·armWidth
                        // at 1. For example, armWidth 0.5 with concentration 0.5 gives 0.1625, and
                        // the offset is then clamped to ±armWidth.
                        float spread = settings.armWidth * Mathf.Lerp(.6f, .05f, settings.armConcentration);
                        angle += Mathf.Clamp(Gaussian(random) * spread, -settings.armWidth, settings.armWidth);
                    }
                    else angle = Next(random) * Mathf.PI * 2f;
                    if (settings.isRing) radius = Mathf.Clamp(radius, settings.innerRingRadius, settings.galaxyRadius);
                    else radius = Mathf.Clamp(radius + (Next(random) - .5f) * settings.galaxyRadius * .012f, 0f, settings.galaxyRadius);
                    position = new Vector3(Mathf.Cos(angle) * radius, BoundedGaussian(random) * settings.diskThickness * .22f, Mathf.Sin(angle) * radius);
                }
                color = isBulge ? settings.colorBulge : isArm ? settings.colorArms : settings.colorInterarm;
                if (isArm && cloudField != null && cloudField.regions.Length > 0 && Next(random) < settings.youngStarFraction)
                {
                    // region.xyz is used as a centre and region.w as a size. The spread is wider
                    // horizontally (0.28) than vertically (0.12).
                    Vector4 region = cloudField.regions[random.Next(cloudField.regions.Length)];

                    // Keep most small-scale arm structure smooth rather than falling into
                    // one segment per cloud. Occasional young blue stars still track regions.
                    position =
                        new Vector3(
                            region.x + BoundedGaussian(random) * region.w * 0.28f,
                            region.y + BoundedGaussian(random) * region.w * 0.12f,
                            region.z + BoundedGaussian(random) * region.w * 0.28f
                        );
                    color = settings.youngStarColor;
                }
                // The highlight check runs after the young-star step, so a highlight can replace a
                // young star's colour.
                if (isArm && Next(random) < settings.armHighlightChance) color = settings.armHighlightColor;
                // Rings skip the colour jitter so they keep one exact colour.
                if (!settings.isRing)
                {
                    // Each channel moves by at most ±0.03 and is kept in 0..1.
                    color.r = Mathf.Clamp01(color.r + (Next(random) - .5f) * .06f);
                    color.g = Mathf.Clamp01(color.g + (Next(random) - .5f) * .06f);
                    color.b = Mathf.Clamp01(color.b + (Next(random) - .5f) * .06f);
                }
                // The base size lerps from maxStarSize at the centre to minStarSize at the rim
                // using horizontal distance. For example, min 1 and max 3 at half radius gives 2,
                // then a random factor of 0.7–1.3 applies before clamping. Because Lerp clamps its
                // fraction, stars beyond the rim get the minimum base.
                size = Mathf.Clamp(Mathf.Lerp(settings.maxStarSize, settings.minStarSize, new Vector2(position.x, position.z).magnitude / settings.galaxyRadius) * Mathf.Lerp(.7f, 1.3f, Next(random)), settings.minStarSize, settings.maxStarSize);
                stars[i] = new GalaxyStar { position = position, color = color, size = size };
            }
            return stars;
        }
        /// <summary>
        /// Even-indexed arms weigh 1 and odd ones secondaryArmStrength. With 4 arms at 0.5 the
        /// total is 3, and a pick of 1.2 passes arm 0 (leaving 0.2) and stops at arm 1. Returning 0
        /// covers rounding leftovers.
        /// </summary>
        static int ChooseArm(System.Random random, GalaxySettings settings)
        {
            float total = 0;
            for (int a = 0; a < settings.armCount; a++) total += (a & 1) == 0 ? 1 : settings.secondaryArmStrength;
            float pick = Next(random) * total;
            for (int a = 0; a < settings.armCount; a++) { pick -= (a & 1) == 0 ? 1 : settings.secondaryArmStrength; if (pick <= 0) return a; }
            return 0;
        }
        internal static float Next(System.Random random) { return (float)random.NextDouble(); }

        /// <summary>
        /// Box–Muller: this returns one standard normal value. The uniform draw is floored at 1e-6
        /// so the log stays finite, which caps the magnitude near 5.26.
        /// </summary>
        internal static float Gaussian(System.Random random)
        {
            return Mathf.Sqrt(-2f * Mathf.Log(Mathf.Max(1e-6f, Next(random)))) *
                   Mathf.Cos(2f * Mathf.PI * Next(random));
        }

        /// <summary>
        /// Clamping to ±3.5 sigma stops rare outliers from landing far outside the scaled shape.
        /// </summary>
        static float BoundedGaussian(System.Random random)
        {
            return Mathf.Clamp(Gaussian(random), -3.5f, 3.5f);
        }
    }
}
