/*
 * Moves one property from its default toward its maximum or minimum by a signed percentage, then
 * passes the result to Regler.
 */
namespace EtabliOutils {
    static partial class Wia
    {

        internal static void Relatif(dynamic proprietes, int id, int pourcentage)
        {
            dynamic propriete = Wia.Trouver(proprietes, id);
            // Zero percent, a missing property or SubType other than 1 leaves it unchanged.
            if (propriete == null || Wia.Entier(propriete.SubType) != PLAGE || pourcentage == 0) return;
            double defaut = Wia.Reel(propriete.SubTypeDefault);
            // Default 50, max 100, +20 gives 60; min 0, -20 gives 40.
            double valeur = (pourcentage > 0
                ? defaut + (Wia.Reel(propriete.SubTypeMax) - defaut) * pourcentage / 100
                : defaut + (defaut - Wia.Reel(propriete.SubTypeMin)) * pourcentage / 100);
            Wia.Regler(proprietes, id, valeur);
        }

    }

}
