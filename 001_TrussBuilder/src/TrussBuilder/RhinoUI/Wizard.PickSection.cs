using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Input;
using Rhino.Input.Custom;
using TrussBuilder.Core;

namespace TrussBuilder.RhinoUI
{
    public sealed partial class Wizard
    {
        /// <summary>Offers the sections that hold for one group and keeps the one clicked as the group's
        /// override: steel by its name, timber by its height in mm. Enter or Back keeps the current one.</summary>
        Nav PickSection(MemberGroup g)
        {
            var gr = design.G(g);
            bool steel = s.Material == MaterialKind.Steel;
            var go = new GetOption();
            go.SetCommandPrompt(string.Format(Loc.T("{0} – now {1} (η {2}). Sections that hold: {3}. Click one, Enter = keep",
                                                    "{0} – jetzt {1} (η {2}). Profile, die halten: {3}. Eines anklicken, Enter = beibehalten"),
                Loc.GroupName(g), gr.Name, Report.Eta(gr.Eta),
                string.Join(", ", gr.Alternatives.Select(c => c.Name + " η " + Report.Eta(c.Eta)))));
            go.AcceptNothing(true);
            // Maps the index Rhino returns for each added option back to its candidate. Back is
            // added later, so it is never found here.
            var idx = new Dictionary<int, Candidate>();
            foreach (var c in gr.Alternatives)
            {
                // option names (Opt drops the spaces): "HEA 140" → HEA140, "CHS 60.3x5" → CHS60_3x5,
                // "2L 60x6" → DoubleAngle60x6, timber 140/240 → h240
                string key = steel ? c.Name.Replace("2L ", "DoubleAngle").Replace('.', '_') : "h" + c.H.ToString("0", CultureInfo.InvariantCulture);
                idx[go.AddOption(Opt(key, key))] = c;
            }
            go.AddOption(Back());
            var r = go.Get();
            if (r == GetResult.Cancel) return Nav.Cancel;
            // Enter, Back or any index missing from the map returns Back and leaves the override
            // untouched, so the design step shows the group again.
            if (r != GetResult.Option || !idx.TryGetValue(go.Option().Index, out var pick)) return Nav.Back;
            // Heights are written with the invariant culture, so 62.5 stays "62.5" under a German
            // locale.
            s.SectionOverride[(int)g] = steel ? pick.Name : pick.H.ToString(CultureInfo.InvariantCulture);
            return Nav.Next;
        }
    }
}
