namespace Gml.Launcher.Views.Components;

/// <summary>The sun or the moon: position as fractions of the scene, and its opacity.</summary>
public readonly record struct CelestialBody(double X, double Y, double Opacity);
