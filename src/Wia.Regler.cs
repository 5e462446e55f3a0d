using System;
using System.Collections.Generic;

#if FR
/// <summary>Gestion graphique de l'étabübli-outils</summary>
#else
/// <summary>Graphic management of the tool box</summary>
#endif
namespace EtabliOutils
{
#if FR
    /// <summary>Contrôle d'un périphérique d'imagerie.</summary>
#else
    /// <summary>Management of an image capturing device.</summary>
#endif
    internal static partial class Wia
    {
#if FR
      /// <summary>Régler une propiété WIA.</summary>
      /// <param name="proprietes">Collection de propriétés WIA à régler.</param>
      /// <param name="id">Identifiant de la propriété WIA à régler.</param>
      /// <param name="v">Valeur à effecter à la prorpiété WIA.</param>
#else
      /// <summary>Set a WIA property.</summary>
      /// <param name="proprietes">Collection of WIA properties.</param>
      /// <param name="id">Id of the WIA property.</param>
      /// <param name="v">Value to set to the WIA property.</param>
#endif
      internal static void Regler(dynamic proprietes, int id, double v)
      {
        dynamic p = Trouver(proprietes, id);
        if (p == null)
          return;
        try
        {
          int t = Entier(p.SubType);
          double min = 0.0, max = 0.0, step = 0.0;
          object[] vals = new object[0];
          if (t == PLAGE)
          {
            min = Reel(p.SubTypeMin);
            max = Reel(p.SubTypeMax);
            step = Reel(p.SubTypeStep);
          }
          else if (t == LISTE)
          {
            List<Object> _vals = new List<Object>();
            foreach (object val in p.SubTypeValues)
              _vals.Add(val);
            vals = _vals.ToArray();
          }
          p.Value = Ajuster(t, min, max, step, vals, v);
        }
        catch (Exception)
        {
        }
      }
    }
}
