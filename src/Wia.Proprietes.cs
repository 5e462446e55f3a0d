// ═══════════════════════════════════════════════════════════════════════════════
// Wia.Proprietes.cs — Moteur WIA 2.0 : liaison tardive COM (IDispatch) sur la collection
// Properties d'un élément.
// ═══════════════════════════════════════════════════════════════════════════════

using System;
using System.Collections;

namespace EtabliOutils
{
    internal static partial class Wia
    {
        // Règle une propriété de zone WIA par son PropertyID. Avec une dimension,
        // la valeur est convertie à la résolution donnée ; sans dimension, une
        // propriété à plage prend la borne maximale exposée par le pilote.
        private static void Zone(object proprietes, int id, int dimension, double resolution)
        {
            dynamic p = Trouver(proprietes, id);
            if (p == null) return;
            // A positive dimension is scaled by the resolution and divided by 1000, so 8500 at
            // resolution 300 gives 2550.
            if (dimension > 0)
            {
                Regler(proprietes, id, Math.Round(dimension * resolution / 1000.0));
                return;
            }
            // Subtype 1 is the range case, as in Ajuster; other subtypes keep their current value.
            if (Entier(p.SubType) == PLAGE)
            {
                try
                {
                    // If the driver rejects the assignment, the exception is ignored and the value
                    // stays as it was.
                    p.Value = p.SubTypeMax;
                }
                catch (Exception)
                {
                }
            }
        }

        internal static object Trouver(object proprietes, int id)
        {
            dynamic coll = proprietes;
            // The first property with a matching PropertyID wins, and null is returned if none
            // matches.
            foreach (object p in (IEnumerable)coll)
                if (Entier(((dynamic)p).PropertyID) == id) return p;
            return null;
        }

        // Pure — testable hors COM : ajustement sous-type/plage/pas/liste.
        internal static object Ajuster(int sousType, double min, double max, double pas, object[] liste, double v)
        {
            if (sousType == PLAGE)
            {
                // A step of zero or less becomes 1 so the division below is defined.
                if (pas <= 0) pas = 1.0;
                // Snaps to the nearest step from min: with min 75, step 50 and v 210, the ratio
                // 2.7 rounds to 3, giving 225, which is then clamped.
                double a = min + Math.Round((v - min) / pas) * pas;
                return Convert.ToInt32(Math.Max(min, Math.Min(max, a)));
            }
            if (sousType == LISTE)
            {
                object pick = null;
                // Ties keep the earlier entry, since the comparison is strict.
                foreach (object x in liste)
                    if (pick == null || Math.Abs(Reel(x) - v) < Math.Abs(Reel(pick) - v))
                        pick = x;
                // An empty or null-only list falls through to plain conversion.
                if (pick != null) return pick;
            }
            return Convert.ToInt32(v);
        }
    }
}
