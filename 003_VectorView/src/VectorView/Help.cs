/*
 * Holds the plug-in's user-facing help text as static string arrays, one per topic, with no logic
 * of its own. Each element is one paragraph or bullet line, and bullets, step numbers and quotes
 * are written into the strings themselves, so callers can show the elements in order without
 * formatting them.
 */
namespace VectorView;

/// <summary>
/// Only fields live here, so wording changes never touch behaviour, but the text describes menu
/// names, layer names and defaults that live elsewhere and must be kept in step by hand.
/// </summary>
internal static class Help
{
    /// <summary>
    /// The readonly modifier only fixes the array reference, so any code in the assembly could
    /// still overwrite single elements of this or the other arrays.
    /// </summary>
    public static readonly string[] WhatItDoes = new[]
    {
        "VectorView turns the active isometric view into a flat vector drawing – like Make2D, but every visible face and every shadow is a closed region instead of loose lines.",
        "Faces are filled white, shadows grey. The drawing is placed next to your model and can be saved straight to DWG. Your model itself is not changed."
    };

    /// <summary>
    /// The step numbers are part of each string, so inserting or removing a step means renumbering
    /// the following entries by hand.
    /// </summary>
    public static readonly string[] Steps = new[]
    {
        "1. Switch the viewport to an isometric view, e.g. viewport title → Set View → SW Isometric. The drawing shows exactly what this view shows.",
        "2. Set the sun with \"Sun panel…\" above. It decides where the shadows fall and how long they are.",
        "3. Hide whatever should not be in the drawing (layers or objects). Only visible objects are drawn.",
        "4. Click \"Run VectorView\" and pick the ground plate – the surface the shadows fall on.",
        "5. Wait for the computation. Progress is shown in the status bar; Esc cancels.",
        "6. Save the DWG, or cancel the save dialog if you don't need one. The drawing in Rhino stays either way."
    };

    /// <summary>
    /// The quoted lengths follow from shadow length = height / tan(altitude), for example 45° gives
    /// 1.0, 20° gives about 2.75 and 60° about 0.577 times the object height.
    /// </summary>
    public static readonly string[] Sun = new[]
    {
        "The shadows come entirely from Rhino's sun. Every time you run VectorView, it reads the current sun position from the Sun panel:",
        "• Direction (azimuth) decides which way the shadows fall. Sun in the south-west → shadows point north-east.",
        "• Height (altitude) decides how long they are. At 45° a shadow is as long as the object is tall, at 20° almost three times as long, at 60° just over half.",
        "You can set the sun in two ways:",
        "• Location, date and time – realistic shadows for the real site and season.",
        "• Manual – enter direction and height directly, e.g. for a calm, readable drawing.",
        "Check North in the Sun panel too: it defines where north is in your model. If it is wrong, all shadows point the wrong way.",
        "• VectorView uses the sun position even if the sun is switched off for rendering.",
        "• If the sun is below the horizon, no shadows are drawn.",
        "• A drawing you already made does not change with the sun – just run VectorView again.",
        "• You get cast shadows (on the ground, other buildings and the building itself) and self shadows (faces turned away from the sun)."
    };

    /// <summary>
    /// Plain bullet list with no heading line, unlike Sun, whose first element is an introductory
    /// sentence without a bullet.
    /// </summary>
    public static readonly string[] Ground = new[]
    {
        "The ground plate is the surface the shadows fall on – usually the terrain or a base slab under the building.",
        "• It is not drawn itself; only the shadows on it appear. That keeps the drawing clean on any background.",
        "• Shadows only exist where there is a surface. If the plate is too small, shadows are cut off at its edge.",
        "• All other objects receive shadows as well – walls, roofs, neighbouring buildings.",
        "• Any surface, polysurface, extrusion, mesh or SubD can be the ground plate."
    };

    /// <summary>
    /// Curves being off by default and the skipped VectorView layer are promised here, so a change
    /// to either setting needs this text changed too.
    /// </summary>
    public static readonly string[] Drawn = new[]
    {
        "• Only what is visible: hidden objects and hidden or switched-off layers are ignored. Locked objects are included.",
        "• Polysurfaces, surfaces, extrusions, meshes, SubD and blocks.",
        "• Curved surfaces are split into small flat facets for the computation and merged again in the drawing.",
        "• Curves (e.g. road markings) only when \"Curves\" is on – off by default, because construction curves would show up too.",
        "• Text, dimensions, hatches and point clouds are ignored.",
        "• Earlier VectorView drawings (layer VectorView) are skipped automatically."
    };

    /// <summary>
    /// The factor 0.8165 is √(2/3), the isometric foreshortening, so scaling back to true length
    /// multiplies by about 1.2247, and the quoted 18 % is 1 − 0.8165 rounded.
    /// </summary>
    public static readonly string[] Result = new[]
    {
        "• One group, placed flat to the right of the model. Undo removes it again.",
        "• Layers: VectorView::Faces (outlines), ::Faces_Fill (white), ::Shadows_Fill (grey), ::Shadows (shadow outlines, off by default), ::Lines (curves).",
        "• True length: Rhino shows isometric views 18 % smaller than the model (factor 0.8165). With \"True length\" on, VectorView scales the drawing back, so width, depth and height can be measured true to scale – like a DIN isometric drawing.",
        "• Colors, hatches and outlines: \"Settings…\"."
    };

    /// <summary>
    /// These DWG layer names use underscores where the Rhino names in Result use the :: sublayer
    /// separator, so both lists have to be edited together.
    /// </summary>
    public static readonly string[] Dwg = new[]
    {
        "• Saved in millimetres at 1:1; the drawing starts at the origin. Scale it in your layout as needed.",
        "• Faces and shadows are closed polylines with solid hatches – no loose lines to join.",
        "• Layers: VectorView_Faces, VectorView_Faces_Fill, VectorView_Shadows_Fill, VectorView_Shadows, VectorView_Lines.",
        "• Colors are exported as true RGB, so white stays white.",
        "• Only want the drawing in Rhino? Switch \"DWG\" off in the command line or in Settings."
    };

    /// <summary>
    /// Each bullet pairs a symptom with its remedy, separated by an arrow written into the string.
    /// </summary>
    public static readonly string[] Trouble = new[]
    {
        "• \"Perspective view\" → switch the viewport to an isometric (parallel) view.",
        "• No shadows → the sun is below the horizon, or the ground plate doesn't reach far enough.",
        "• Shadows point the wrong way → check North and the time in the Sun panel.",
        "• Dimensions don't match → the view was rotated by hand and isn't exactly isometric. Use Set View → … Isometric.",
        "• Slow → hide fine detail you don't need (furniture, fittings). Esc cancels.",
        "• Panel closed → type VectorViewPanel. Prefer a toolbar button → _Toolbars → tick VectorView."
    };
}
