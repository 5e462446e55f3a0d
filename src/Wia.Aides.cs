/*
 * Small shared helpers for scanner code that talks to COM objects through late-bound dynamic
 * calls: creating an object by prog id, reading or setting a property's Value without failing, and
 * writing a status line to the output. The conversion helpers map a null value to 0 or false.
 */
using System;
using System.Globalization;

namespace EtabliOutils
{
    // Scan WIA 2.0 via COM dynamique.
    internal static partial class Wia
    {
        // Affecte la propriete dynamique (COM) "Value" ; toute erreur est ignoree.
        private static void Essayer(dynamic propriete, object valeur)
        {
            // The assignment is resolved at run time, and any failure, such as a missing member or
            // a rejected value, is swallowed so the caller continues.
            try { propriete.Value = valeur; }
            catch (Exception) { }
        }

        // Valeur d'une propriete dynamique (null-safe).
        private static object Valeur(dynamic propriete)
        {
            return propriete == null ? null : propriete.Value;
        }

        // Cree une instance COM du type dont le nom de programme (prog id) est donne.
        private static dynamic Com(string programme)
        {
            // With throwOnError set to true, an unknown prog id throws here instead of passing a
            // null type to Activator.
            Type type = Type.GetTypeFromProgID(programme, true);
            return Activator.CreateInstance(type);
        }

        // Ecrit l'etat donne dans la sortie et renvoie le code de retour 0.
        private static int Etat(Sortie sortie, string etat)
        {
            sortie.Ecrire(new JsonObjet().Ajouter("status", etat));
            return Programme.Reussi;
        }

        // Vrai si l'exception ou l'une de ses exceptions internes porte le HRESULT donne.
        internal static bool Code(Exception e, int code)
        {
            // Walks the InnerException chain, so a code carried only by a wrapped exception still
            // matches.
            for (Exception courant = e; courant != null; courant = courant.InnerException)
            {
                if (courant.HResult == code) return true;
            }
            return false;
        }

        // Conversions null-safe des valeurs dynamiques.
        internal static int Entier(object valeur) { return valeur == null ? 0 : Convert.ToInt32(valeur, CultureInfo.InvariantCulture); }
        internal static double Reel(object valeur) { return valeur == null ? 0 : Convert.ToDouble(valeur, CultureInfo.InvariantCulture); }
        /// <summary>
        /// A null value gives false; a boolean true becomes "True" and matches "true" because case
        /// is ignored.
        /// </summary>
        internal static bool Egal(object valeur, string texte) { return valeur != null && string.Compare(Convert.ToString(valeur, CultureInfo.InvariantCulture), texte, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0; }
    }
}
