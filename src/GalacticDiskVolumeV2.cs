/*
 * Holds the tunable parameters of a procedural galaxy renderer and the shared math that turns them
 * into spiral-arm geometry and a tiling detail texture. GalaxySettings stores the values, forces
 * them into supported ranges in Validate, and computes the base arm winding angle.
 * GalaxyStructureV2 builds on ArmAngle to place each arm, with a per-arm phase, a wobble and an
 * optional branch, and sums Gaussian arm profiles into a density. GalaxyDetailNoise lazily builds
 * one 64×64×64 random RGBA texture shared by a use count, so each Acquire must be matched by
 * exactly one Release.
 */
using System;
using UnityEngine;

namespace GalacticDisk {
[Serializable]
public sealed class GalaxySettings {
 /// <summary>
 /// Every field is a bool, int, float or Color, all value types, so the MemberwiseClone copy shares
 /// no state with the original.
 /// </summary>
 public bool isRing; public float innerRingRadius; internal GalaxySettings Snapshot() { return (GalaxySettings)MemberwiseClone(); }
 /// <summary>
 /// In logarithmic mode the angle is ln(max(r/R,
 /// armStartRadius)/armStartRadius)/tan(pitch)·tightness, so it stays at zero inside the arm start
 /// radius. With R=100, radius=48, start .24, pitch 13.5° and tightness .8, ln(2)/0.240·0.8 ≈ 2.31
 /// rad. Linear mode instead gives fraction·tightness·2π. A bar adds barAngle, and the two sine
 /// terms add a fixed, radius-dependent irregularity.
 /// </summary>
 public float ArmAngle(float radius) { return (logarithmicArms ? Mathf.Log(Mathf.Max(radius/galaxyRadius,armStartRadius)/armStartRadius)/Mathf.Tan(armPitchAngle*Mathf.Deg2Rad)*armTightness : radius/galaxyRadius*armTightness*Mathf.PI*2f) + (enableBar ? barAngle*Mathf.Deg2Rad : 0f) + armIrregularity*(Mathf.Sin(radius/galaxyRadius*19f)+.5f*Mathf.Sin(radius/galaxyRadius*47f)); }
 /// <summary>
 /// Repairs out-of-range values in place and throws only for an unsupported rendererVersion or a
 /// bad ring inner radius. If the ring check throws, the fields clamped before it stay clamped.
 /// </summary>
 public void Validate() {
  if(rendererVersion!=1 && rendererVersion!=2) throw new ArgumentException("rendererVersion must be 1 or 2.");
  diffuseDiskIntensity=Mathf.Clamp(diffuseDiskIntensity,0f,8f); bulgeIntensity=Mathf.Clamp(bulgeIntensity,0f,8f); armIntensity=Mathf.Clamp(armIntensity,0f,8f);
  armVariation=Mathf.Clamp(armVariation,0f,.5f); armBranchStrength=Mathf.Clamp01(armBranchStrength); dustFilamentStrength=Mathf.Clamp01(dustFilamentStrength);
  dustDetailFrequency=Mathf.Clamp(dustDetailFrequency,8f,256f); stellarGrainStrength=Mathf.Clamp(stellarGrainStrength,0f,2f); stellarGrainFrequency=Mathf.Clamp(stellarGrainFrequency,16f,2048f);
  // galaxyRadius is floored here, before the ring check compares against it and before ArmAngle
  // divides by it.
  starCount=Mathf.Clamp(starCount,0,2000000); galaxyRadius=Mathf.Max(.01f,galaxyRadius);
  if(isRing){ if(float.IsNaN(innerRingRadius)||float.IsInfinity(innerRingRadius)||innerRingRadius<0f||innerRingRadius>=galaxyRadius)throw new ArgumentException("innerRingRadius must be finite, nonnegative and smaller than ringRadius."); }
  // minStarSize is clamped first so maxStarSize can never end up below it.
  diskThickness=Mathf.Max(0,diskThickness); minStarSize=Mathf.Max(.001f,minStarSize); maxStarSize=Mathf.Max(minStarSize,maxStarSize);
  armCount=Mathf.Clamp(armCount,0,12); armWidth=Mathf.Clamp(armWidth,.01f,2); interarmFraction=Mathf.Clamp01(interarmFraction);
  armConcentration=Mathf.Clamp01(armConcentration); armPitchAngle=Mathf.Clamp(armPitchAngle,5,35); armStartRadius=Mathf.Clamp(armStartRadius,.05f,.5f);
  secondaryArmStrength=Mathf.Clamp01(secondaryArmStrength); armIrregularity=Mathf.Clamp(armIrregularity,0,.5f);
  bulgeFraction=Mathf.Clamp01(bulgeFraction); bulgeScaleX=Mathf.Max(0,bulgeScaleX); bulgeScaleY=Mathf.Max(0,bulgeScaleY); bulgeScaleZ=Mathf.Max(0,bulgeScaleZ);
  barFraction=Mathf.Clamp01(barFraction); barLength=Mathf.Max(.01f,barLength); barWidth=Mathf.Max(.01f,barWidth); barHeight=Mathf.Max(.01f,barHeight);
  armHighlightChance=Mathf.Clamp01(armHighlightChance);
  colorBulge=ClampColor(colorBulge); colorArms=ClampColor(colorArms); colorInterarm=ClampColor(colorInterarm); armHighlightColor=ClampColor(armHighlightColor);
  dustCloudCount=Mathf.Clamp(dustCloudCount,0,2000); minDustCloudSize=Mathf.Max(.05f,minDustCloudSize); maxDustCloudSize=Mathf.Max(minDustCloudSize,maxDustCloudSize);
  dustCloudThickness=Mathf.Clamp(dustCloudThickness,.05f,1); dustCloudClumpiness=Mathf.Clamp01(dustCloudClumpiness); dustArmBias=Mathf.Clamp01(dustArmBias);
  dustLaneStrength=Mathf.Clamp(dustLaneStrength,0,4); dustLaneWidth=Mathf.Clamp(dustLaneWidth,.1f,2); dustColor=ClampColor(dustColor); dustScattering=Mathf.Clamp01(dustScattering);
  starFormingRegionCount=Mathf.Clamp(starFormingRegionCount,0,1000); minStarFormingRegionSize=Mathf.Max(.05f,minStarFormingRegionSize);
  maxStarFormingRegionSize=Mathf.Max(minStarFormingRegionSize,maxStarFormingRegionSize); starFormationInnerRadius=Mathf.Clamp01(starFormationInnerRadius);
  // The outer radius is clamped between the already-clamped inner radius and 1, which keeps inner
  // ≤ outer.
  starFormationOuterRadius=Mathf.Clamp(starFormationOuterRadius,starFormationInnerRadius,1); starFormationArmBias=Mathf.Clamp01(starFormationArmBias);
  starFormingRegionClumpiness=Mathf.Clamp01(starFormingRegionClumpiness); starFormingRegionColor=ClampColor(starFormingRegionColor); youngStarColor=ClampColor(youngStarColor);
  starFormingRegionIntensity=Mathf.Clamp(starFormingRegionIntensity,0,30); youngStarGlowIntensity=Mathf.Clamp(youngStarGlowIntensity,0,15); youngStarFraction=Mathf.Clamp01(youngStarFraction);
  diskScaleLengthFraction=Mathf.Clamp(diskScaleLengthFraction,.05f,1); volumeSteps=Mathf.Clamp(volumeSteps,32,256); noiseFrequency=Mathf.Clamp(noiseFrequency,2,40);
  volumeIntensity=Mathf.Clamp(volumeIntensity,0,50); dustOpacity=Mathf.Clamp(dustOpacity,0,80); starBrightness=Mathf.Clamp(starBrightness,0,8);
  cloudResolution=Mathf.Clamp(cloudResolution,64,256); starDustSamples=Mathf.Clamp(starDustSamples,0,24); volumeExposure=Mathf.Clamp(volumeExposure,.1f,4);
 }
 /// <summary>
 /// All four channels, alpha included, are limited to 0..1, so HDR colors above 1 are cut down.
 /// </summary>
 static Color ClampColor(Color c){return new Color(Mathf.Clamp01(c.r),Mathf.Clamp01(c.g),Mathf.Clamp01(c.b),Mathf.Clamp01(c.a));}
 /// <summary>
 /// Accepts "r,g,b" or "r,g,b,a" in invariant-culture format, with alpha defaulting to 1. For
 /// example, "1, 0.5,0" gives (1, .5, 0, 1). The result is assigned only at the end, so any failure
 /// leaves the color white. Values are not clamped, so "2,0,0" succeeds.
 /// </summary>
 public static bool TryParseColor(string text, out Color color) {
  color=Color.white; if(string.IsNullOrWhiteSpace(text)) return false; string[] p=text.Split(',');
  if(p.Length!=3&&p.Length!=4) return false; float[] v={0,0,0,1};
  for(int i=0;i<p.Length;i++) if(!float.TryParse(p[i].Trim(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v[i])||float.IsNaN(v[i])||float.IsInfinity(v[i])) return false;
  color=new Color(v[0],v[1],v[2],v[3]); return true;
 }
 /// <summary>
 /// Validate rejects any version other than 1 or 2.
 /// </summary>
 [Header("Galaxy volumetric renderer (1 preserves existing configs)")]
 public int rendererVersion=1;
 [Min(0f)]public float diffuseDiskIntensity=1f,bulgeIntensity=1f,armIntensity=1f;
 [Range(0,.5f)]public float armVariation=.18f;[Range(0,1)]public float armBranchStrength=.35f;
 [Range(0,1)]public float dustFilamentStrength=.65f;[Range(8,256)]public float dustDetailFrequency=80;
 [Range(0,2)]public float stellarGrainStrength=.35f;[Range(16,2048)]public float stellarGrainFrequency=360;
 [Header("Stars and disk (Unity units)")][Min(0)]public int starCount=140000;[Min(.01f)]public float galaxyRadius=100;
 [Tooltip("Vertical disk spread; stellar Y standard deviation is diskThickness * 0.22.")][Min(0)]public float diskThickness=5.5f;
 [Min(.001f)]public float minStarSize=.055f,maxStarSize=.19f;

 [Header("Spiral arms")]
 [Tooltip("Zero makes all non-bulge stars interarm stars.")][Range(0,12)]public int armCount=4;
 [Tooltip("Winding multiplier for logarithmic arms; full turns from center to rim in legacy linear mode. Negative reverses winding.")]public float armTightness=.8f;
 [Tooltip("Maximum angular spread in radians, as in GalacticDisk.")][Range(.01f,2)]public float armWidth=.48f;
 [Tooltip("Fraction of DISK stars between arms, excluding the bulge.")][Range(0,1)]public float interarmFraction=.30f;
 [Tooltip("Higher values make the arms more concentrated within armWidth.")][Range(0,1)]public float armConcentration=.3f;
 [Header("Milky Way spiral structure")]
 [Tooltip("Logarithmic arms start near the bar ends. Off restores the original linear-radius winding law.")]
 public bool logarithmicArms=true;[Range(5,35)]public float armPitchAngle=13.5f;
 [Tooltip("Inner arm radius as a fraction of galaxyRadius.")][Range(.05f,.5f)]public float armStartRadius=.24f;
 [Tooltip("Strength of alternate arms: 1 makes equal arms; lower values give two dominant stellar arms out of four gas arms.")][Range(0,1)]public float secondaryArmStrength=.45f;
 [Range(0,.5f)]public float armIrregularity=.065f;

 [Header("Central bulge")][Range(0,1)]public float bulgeFraction=.16f;
 [Tooltip("Gaussian standard deviation along X. Samples are bounded at 3.5 sigma.")][Min(0)]public float bulgeScaleX=7.5f;
 [Min(0)]public float bulgeScaleY=3.5f,bulgeScaleZ=7.5f;

 [Header("Central stellar bar")]
 public bool enableBar=true;[Tooltip("Fraction of the bulge population assigned to the bar; total starCount is unchanged.")][Range(0,1)]public float barFraction=.65f;
 [Tooltip("Approximate full bar length in Unity units.")][Min(.01f)]public float barLength=54f;
 [Min(.01f)]public float barWidth=9f,barHeight=4f;public float barAngle=25f;

 [Header("Population colors (RGBA, alpha = opacity)")]
 public Color colorBulge=new Color(1,.76f,.4f,1),colorArms=new Color(.62f,.76f,1,.8f),
  colorInterarm=new Color(.88f,.82f,.68f,.65f),
  armHighlightColor=new Color(1,.38f,.53f,.85f);[Tooltip("Chance per ARM star, excluding bulge and interarm stars.")][Range(0,1)]public float armHighlightChance=.035f;

 [Header("Dust clouds and obscuring lanes")]
 public bool enableDustClouds=true;[Range(0,2000)]public int dustCloudCount=450;[Min(.05f)]public float minDustCloudSize=1.5f,maxDustCloudSize=8;
 [Tooltip("Cloud vertical radius divided by its horizontal radius.")][Range(.05f,1)]public float dustCloudThickness=.4f;
 [Range(0,1)]public float dustCloudClumpiness=.85f;[Tooltip("Fraction of clouds following spiral arms rather than the general disk.")][Range(0,1)]public float dustArmBias=.82f;
 [Range(0,4)]public float dustLaneStrength=1.6f;[Range(.1f,2)]public float dustLaneWidth=.42f;public Color dustColor=new Color(.23f,.10f,.045f,.95f);[Tooltip("Small reflected-light contribution. Absorption still makes dust predominantly dark.")][Range(0,1)]public float dustScattering=.08f;

 [Header("Star-forming nebulae and young clusters")]
 public bool enableStarFormation=true;[Range(0,1000)]public int starFormingRegionCount=180;[Min(.05f)]public float minStarFormingRegionSize=.8f;[Min(.05f)]public float maxStarFormingRegionSize=2.3f;
 [Range(0,1)]public float starFormationInnerRadius=.28f,starFormationOuterRadius=.9f;[Range(0,1)]public float starFormationArmBias=.97f;[Range(0,1)]public float starFormingRegionClumpiness=.9f;
 public Color starFormingRegionColor=new Color(1f,.035f,.14f,.95f);[Range(0,30)]public float starFormingRegionIntensity=1.8f;
 public Color youngStarColor=new Color(.20f,.48f,1f,.95f);[Range(0,15)]public float youngStarGlowIntensity=1.5f;
 [Tooltip("Fraction of arm stars clustered near nebulae. These are part of starCount, not extra stars.")][Range(0,1)]public float youngStarFraction=.12f;

 [Header("Optional appearance and quality")]
 public int seed=985123;[Range(.05f,1)]public float diskScaleLengthFraction=.32f;
 public bool enableVolume=true;[Range(0,50)]public float volumeIntensity=16;[Range(0,80)]public float dustOpacity=58;[Range(32,256)]public int volumeSteps=192;[Range(2,40)]public float noiseFrequency=24;
 [Range(0,8)]public float starBrightness=1.2f;[Tooltip("XZ resolution of the generated 3D density texture. Y is sized automatically.")][Range(64,256)]public int cloudResolution=192;
 [Tooltip("Dust samples per star vertex; zero disables individual star attenuation.")][Range(0,24)]public int starDustSamples=12;[Range(.1f,4)]public float volumeExposure=1.15f;
}

/// <summary>
/// Arm geometry shared by renderer version 2. Radii passed as r are fractions of galaxyRadius, and
/// angles are in radians.
/// </summary>
static class GalaxyStructureV2 {
 /// <summary>
 /// Each arm's phase grows by a fixed step, plus an offset from the seed. C# remainder keeps the
 /// sign, so a negative seed gives a negative offset.
 /// </summary>
 internal static float Phase(GalaxySettings s,int arm){return arm*2.399963f+(s.seed%997)*.01337f;}
 /// <summary>
 /// Cubic smoothstep from 0 at x≤a to 1 at x≥b. A point halfway between them gives 0.5.
 /// </summary>
 internal static float Smooth(float a,float b,float x){float t=Mathf.Clamp01((x-a)/(b-a));return t*t*(3-2*t);}
 /// <summary>
 /// A branch fades in over 0.16 of normalized radius, starting somewhere between 0.27 and 0.45
 /// depending on the arm's phase, and fades out between 0.82 and 1. If start is 0.36 and r is 0.44,
 /// the ramp is 0.5, so with the default strength of 0.35 the weight is 0.175.
 /// </summary>
 internal static float BranchWeight(GalaxySettings s,float r,int arm){float start=.36f+.09f*Mathf.Sin(Phase(s,arm)*1.7f);return s.armBranchStrength*Smooth(start,start+.16f,r)*(1-Smooth(.82f,1,r));}
 /// <summary>
 /// Arms are spaced evenly by 2π/armCount. Max(1, …) keeps armCount 0 from dividing by zero.
 /// </summary>
 internal static float Angle(GalaxySettings s,float radius,int arm,bool branch=false){
  float r=radius/s.galaxyRadius,p=Phase(s,arm);float angle=s.ArmAngle(radius)+arm*Mathf.PI*2/Mathf.Max(1,s.armCount);
  // The three-sine wobble, scaled by armVariation, is faded in between 0.6·armStartRadius and 0.8
  // of the radius, so the inner arms stay smooth.
  angle+=s.armVariation*(.55f*Mathf.Sin(r*11+p)+.3f*Mathf.Sin(r*27+p*2)+.15f*Mathf.Sin(r*53+p*.7f))*Smooth(s.armStartRadius*.6f,.8f,r);
  // Even arms branch one way and odd arms the other. The swing reaches 0.45 rad by r = 0.95.
  if(branch){float start=.36f+.09f*Mathf.Sin(p*1.7f);angle+=(arm%2==0?1:-1)*.45f*Smooth(start,.95f,r);}
  return angle;
 }
 /// <summary>
 /// DeltaAngle gives the shortest signed difference, wrapped to ±180°, so the density repeats
 /// correctly around the disk. Each arm adds a Gaussian with sigma = width, which peaks at 1 on the
 /// arm's center. Each branch adds bw times a narrower Gaussian with variance 0.6·width². The sum
 /// is not normalized and is 0 when armCount is 0.
 /// </summary>
 internal static float ArmDensity(GalaxySettings s,float r,float angle,float offset,float width){
  float result=0;for(int arm=0;arm<s.armCount;arm++){float d=Mathf.DeltaAngle((Angle(s,r*s.galaxyRadius,arm,false)+offset)*Mathf.Rad2Deg,angle*Mathf.Rad2Deg)*Mathf.Deg2Rad;result+=Mathf.Exp(-.5f*d*d/(width*width));float bw=BranchWeight(s,r,arm);if(bw>0){d=Mathf.DeltaAngle((Angle(s,r*s.galaxyRadius,arm,true)+offset)*Mathf.Rad2Deg,angle*Mathf.Rad2Deg)*Mathf.Deg2Rad;result+=bw*Mathf.Exp(-.5f*d*d/(width*width*.6f));}}return result;
 }
}
/// <summary>
/// Reference-counted singleton texture. Users counts outstanding Acquire calls.
/// </summary>
static class GalaxyDetailNoise {
 static Texture3D texture;internal static int Users{get;private set;}
 internal static Texture3D Acquire(){
  if(texture==null){
   // The fixed starting state makes the texture identical on every build. The xorshift step's low
   // 16 bits are scaled to 0..1.
   const int size=64;Color[] pixels=new Color[size*size*size];uint state=0x94D049BB;
   float Next(){state^=state<<13;state^=state>>17;state^=state<<5;return (state&0xffff)/65535f;};
   for(int i=0;i<pixels.Length;i++)pixels[i]=new Color(Next(),Next(),Next(),Next());
   // Repeat wrapping lets the noise tile seamlessly. HideAndDontSave keeps it out of saved scenes
   // and from being unloaded with them.
   Texture3D t=new Texture3D(size,size,size,TextureFormat.RGBA32,true){name="GalacticDisk shared seamless detail",hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Trilinear};
   // Apply builds the mipmaps and drops the CPU copy. The field is set only after this succeeds;
   // on failure the texture is passed to GalacticDiskObject.Release, the exception is rethrown,
   // and Users is not incremented.
   try{t.SetPixels(pixels);t.Apply(true,true);texture=t;}
   catch{GalacticDiskObject.Release(t);throw;}
  }
  // Every successful call, including the one that builds the texture, counts as one user.
  Users++;return texture;}
 /// <summary>
 /// An unmatched Release while Users is 0 does nothing. The last Release frees the texture and
 /// clears the field, so the next Acquire rebuilds it.
 /// </summary>
 internal static void Release(){if(Users>0&&--Users==0){GalacticDiskObject.Release(texture);texture=null;}}
}
}
