using System;
using System.Collections.Generic;
using System.Globalization;

namespace TrussBuilder.Core;

/// <summary>Every choice of a TrussBuilder run. The defaults are the example of the help texts:
/// steel S235, Pratt, parallel chords, light roof, trusses 5 m apart.</summary>
public sealed class TrussSettings
{
    /// <summary>
    /// All settings are public fields because ToMap and FromMap reflect over fields. A new field is
    /// stored automatically, but a property would not be.
    /// </summary>
    public StructureKind Kind = StructureKind.Truss;
    public MaterialKind Material = MaterialKind.Steel;
    public TrussType Type = TrussType.Pratt;
    public ChordShape Shape = ChordShape.Parallel;
    public CurveRole Role = CurveRole.BottomChord;
    public int Panels = 12;
    public double Depth = 1.67;                 // m, between the chord axes (at the deepest point)
    /// <summary>
    /// Clamped to 0…Depth by TopologyBuilder.DepthAt.
    /// </summary>
    public double EndDepth = 0;                 // m at the supports, 0 = pointed
    public LoadPreset Load = LoadPreset.RoofLight;
    /// <summary>
    /// Overwritten by ApplyLoadPreset for every preset but Custom.
    /// </summary>
    public double Gk = 0.5, Qk = 1.0;           // kN/m²
    public double Spacing = 5.0;                // m between parallel trusses
    public SteelGrade SteelGrade = SteelGrade.S235;
    public SteelFamily ChordFamily = SteelFamily.HEA;
    public SteelFamily VerticalFamily = SteelFamily.SHS;
    public SteelFamily DiagonalFamily = SteelFamily.SHS;
    public bool EqualChords = true;
    public LateralBracing Bracing = LateralBracing.EveryNode;
    public TimberGrade TimberGrade = TimberGrade.GL24h;
    public double TimberWidth = 0;              // mm, 0 = automatic
    /// <summary>Hand-picked section per group: steel section name, or timber height in mm (invariant).</summary>
    public string?[] SectionOverride = new string?[4];
    public DetailLevel Detail = DetailLevel.Full;
    public int Count = 1;
    public bool FlipSide;
    public bool Labels;
    public bool RectIsTop = true;
    public int ModulesX = 10, ModulesY = 10;
    public SpaceType SpaceType = SpaceType.Offset;
    public SpaceSupport SpaceSupport = SpaceSupport.Edges;

    public SteelFamily FamilyOf(MemberGroup g) => g switch
    {
        MemberGroup.TopChord or MemberGroup.BottomChord => ChordFamily,
        MemberGroup.Vertical => VerticalFamily,
        _ => DiagonalFamily
    };

    /// <summary>g and q of the load preset; Custom keeps the values.</summary>
    public void ApplyLoadPreset()
    {
        switch (Load)
        {
            case LoadPreset.RoofLight: Gk = 0.5; Qk = 1.0; break;
            case LoadPreset.RoofHeavy: Gk = 2.0; Qk = 1.0; break;
            case LoadPreset.FloorResidential: Gk = 3.0; Qk = 2.8; break;
            case LoadPreset.FloorOffice: Gk = 3.5; Qk = 3.8; break;
        }
    }

    /// <summary>Every field but SectionOverride as culture-invariant text: what is remembered between
    /// runs, and the key of the preview.</summary>
    public Dictionary<string, string> ToMap()
    {
        var map = new Dictionary<string, string>();
        foreach (var f in typeof(TrussSettings).GetFields())
            if (f.Name != nameof(SectionOverride))
                map[f.Name] = Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)!;
        return map;
    }

    /// <summary>Reads back what ToMap wrote; a missing or unreadable entry keeps the current value.</summary>
    public void FromMap(Dictionary<string, string> map)
    {
        foreach (var f in typeof(TrussSettings).GetFields())
        {
            if (f.Name == nameof(SectionOverride) || !map.TryGetValue(f.Name, out var v) || v == null) continue;
            var t = f.FieldType;
            if (t.IsEnum)
            {
                // IsDefined rejects numeric text such as "42" that Enum.TryParse accepts but that
                // names no member.
                if (Enum.TryParse(t, v, out var e) && Enum.IsDefined(t, e!)) f.SetValue(this, e);
            }
            else if (t == typeof(double))
            {
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) f.SetValue(this, d);
            }
            else if (t == typeof(int))
            {
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) f.SetValue(this, i);
            }
            else if (t == typeof(bool) && bool.TryParse(v, out var b)) f.SetValue(this, b);
        }
    }
}
