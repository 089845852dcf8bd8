/*
 * Bundles one immutable snapshot of a gear drawing: positions, spin, sizes, tooth counts, mesh
 * settings, progress, playback flags and ink color.
 */
using System.Collections.Generic;
using System.Numerics;
using SpiralGraph.Models;
using SkiaSharp;

namespace SpiralGraph.Simulation;

/// <summary>
/// Equality compares every field, but HoleDistances uses the list's own Equals, so two separate
/// lists with the same contents may still compare unequal.
/// </summary>
public readonly record struct GearPose(
    Vector2 FixedOrigin,
    Vector2 RollingCenter,
    double RollingSpin,
    Vector2 PenWorld,
    double WheelRadius,
    double DonutInnerRadius,
    double DonutOuterRadius,
    double BarLength,
    double BarWidth,
    double PenOffset,
    IReadOnlyList<double> HoleDistances,
    int WheelTeeth,
    int InnerTeeth,
    int OuterTeeth,
    MeshMode Mode,
    FixedShapeKind FixedKind,
    double Parameter,
    double TotalParameter,
    double SessionParameter,
    bool IsPlaying,
    bool IsComplete,
    bool IsReversing,
    SKColor InkColor);
