/*
 * Switches user-facing text between English and German through one static flag, and formats
 * numbers with the matching culture. `German` is a mutable static field that is read on every
 * call, so changing it affects all later `T` and `F` calls from both the UI and the report. The
 * name helpers map enum values to bilingual labels, and each has a discard arm that catches any
 * remaining value.
 */
using System.Globalization;

namespace TrussBuilder.Core;

/// <summary>Localization + small EN/DE formatting helpers shared by the UI and the report.</summary>
public static class Loc
{
    /// <summary>
    /// Global shared state with no synchronisation. Text that has already been built keeps the
    /// language it was built in, so set this before building strings.
    /// </summary>
    public static bool German;
    public static string T(string en, string de) => German ? de : en;
    /// <summary>
    /// The culture choice changes the decimal separator: F(3.14159, 2) gives "3,14" under de-DE and
    /// "3.14" under the invariant culture. The fixed-point format adds no thousands grouping.
    /// </summary>
    public static string F(double v, int decimals) => v.ToString("F" + decimals, German ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture);
    /// <summary>
    /// The discard arm labels any value other than the two chords and the verticals as diagonals.
    /// </summary>
    public static string GroupName(MemberGroup g) => g switch
    {
        MemberGroup.TopChord => T("Top chord", "Obergurt"),
        MemberGroup.BottomChord => T("Bottom chord", "Untergurt"),
        MemberGroup.Vertical => T("Verticals", "Pfosten"),
        _ => T("Diagonals", "Streben"),
    };
    public static string TypeName(TrussType t) => t switch
    {
        TrussType.Pratt => T("Pratt (falling diagonals)", "Pratt (fallende Streben)"),
        TrussType.Howe => T("Howe (rising diagonals)", "Howe (steigende Streben)"),
        TrussType.Warren => T("Warren (diagonals only)", "Strebenfachwerk (Warren)"),
        TrussType.WarrenVerticals => T("Warren with verticals", "Strebenfachwerk mit Pfosten"),
        TrussType.KTruss => T("K-truss", "K-Fachwerk"),
        _ => T("Cross bracing (X)", "Andreaskreuz (X)")
    };
    public static string ShapeName(ChordShape s) => s switch
    {
        ChordShape.Parallel => T("Parallel chords", "Parallelgurt"),
        ChordShape.Gable => T("Gable / triangular", "Satteldach / Dreieck"),
        ChordShape.Mono => T("Mono-pitch", "Pultdach"),
        _ => T("Parabolic (fish belly)", "Parabel / Fischbauch")
    };
    public static string LoadName(LoadPreset p) => p switch
    {
        LoadPreset.RoofLight => T("Light roof", "Leichtes Dach"),
        LoadPreset.RoofHeavy => T("Heavy / green roof", "Schweres Dach / Gründach"),
        LoadPreset.FloorResidential => T("Floor, residential", "Decke Wohnen"),
        LoadPreset.FloorOffice => T("Floor, office", "Decke Büro"),
        _ => T("Custom", "Eigene Werte")
    };
    /// <summary>
    /// Any family other than DoubleAngle and Rod falls back to its enum name, untranslated in both
    /// languages.
    /// </summary>
    public static string FamilyName(SteelFamily f) => f switch
    {
        SteelFamily.DoubleAngle => T("2L (double angle)", "2L (Doppelwinkel)"),
        SteelFamily.Rod => T("Rod (tension only)", "Rundstab (nur Zug)"),
        _ => f.ToString()
    };
}
