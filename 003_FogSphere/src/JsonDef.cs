/*
 * Defines the JSON-bound configuration for fog spheres: a file names a main level layout and holds
 * a list of sphere entries. Each entry carries layout IDs, position, size, density, colour,
 * intensity noise, looping, duration and infection settings. Properties have public setters and
 * default initialisers, so values missing from the JSON keep those defaults. The Get helpers
 * resolve the optional min/max ranges, falling back to the scalar values.
 */
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace FogSphere
{
    public class ColorDef
    {
        /// <summary>
        /// Lower-case property names match the JSON keys r, g and b, and a colour object that omits
        /// a channel keeps these defaults.
        /// </summary>
        public float r { get; set; } = 0.85f;
        public float g { get; set; } = 1f;
        public float b { get; set; } = 0.95f;
    }

    public class Vec3Def
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    public class FogSphereFile
    {
        public uint MainLevelLayout { get; set; }
        public List<FogSphereEntry> FogSphere { get; set; } = new List<FogSphereEntry>();
    }

    public class FogSphereEntry
    {
        public List<uint> LevelLayoutData { get; set; } = new List<uint>();
        public Vec3Def Position { get; set; } = new Vec3Def();
        public float Radius { get; set; } = 10f;
        public float Density { get; set; } = 0.00016f;
        public string WorldEventObjectFilter { get; set; } = "";
        // Optional ranges; null = use the scalar Radius / Density as a fallback.
        public float? RadiusMin { get; set; }
        public float? RadiusMax { get; set; }
        public float? DensityMin { get; set; }
        public float? DensityMax { get; set; }
        public ColorDef Color { get; set; } = new ColorDef();
        public float Intensity { get; set; } = 1f;
        public float IntensityNoiseMin { get; set; } = 0f;
        public float IntensityNoiseMax { get; set; } = 0f;
        public bool Loop { get; set; } = true;
        public float Duration { get; set; } = 0f;
        public float Infection { get; set; } = 0f;

        /// <summary>
        /// With RadiusMin and RadiusMax unset and Radius 10, both helpers return 10, giving a fixed
        /// size; setting only RadiusMax to 20 gives the range 10 to 20.
        /// </summary>
        public float GetRadiusMin() => RadiusMin ?? Radius;
        public float GetRadiusMax() => RadiusMax ?? Radius;
        public float GetDensityMin() => DensityMin ?? Density;
        public float GetDensityMax() => DensityMax ?? Density;
    }
}
