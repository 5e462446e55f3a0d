/*
 * Asks the shell which executable opens .pdf files, optionally compares it with the exe argument,
 * and looks for EtabliPDF under RegisteredApplications, first for the current user and then for
 * the machine. Executer drives the flow, Declare reads one hive, and Vrai turns a registry value
 * into yes or no.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace EtabliOutils {
    // Lecture en lecture seule du gestionnaire d'association PDF de Windows.
    internal static class LogicielPdf {
        // Identifiant de l'auto-declaration dans Software\RegisteredApplications.
        private const string NOM_DECLARE = "EtabliPDF";
        private const uint ASSOCSTR_EXECUTABLE = 2;

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint AssocQueryString(
            uint flags, uint what, string assoc, string verb,
            StringBuilder result, ref uint length);

        // Rend le gestionnaire du verbe open du type .pdf ; found est faux s'il n'y en a aucun.
        internal static int Executer(Arguments arguments, Sortie sortie) {
            string executable = arguments.Optionnel("exe");
            // The length is in characters and matches the buffer's capacity; the call also updates
            // it through ref.
            uint longueur = 1024;
            StringBuilder resultat = new StringBuilder(1024);
            bool trouve;
            // A zero return means success; any exception, such as the DLL failing to load, also
            // counts as not found.
            try { trouve = AssocQueryString(0, ASSOCSTR_EXECUTABLE, ".pdf", "open", resultat, ref longueur) == 0; }
            catch (Exception) { trouve = false; }
            string chemin = trouve ? resultat.ToString() : "";
            bool defaut = false;
            if (trouve && chemin.Length > 0 && !String.IsNullOrEmpty(executable)) {
                // GetFullPath resolves relative parts like "..", so equivalent paths compare
                // equal; a malformed path throws and gives false.
                try { defaut = String.Equals(Path.GetFullPath(chemin), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase); }
                catch (Exception) { defaut = false; }
            }
            // Portee de la declaration : utilisateur (HKCU) d'abord, puis machine (HKLM).
            string portee = "";
            // When both hives declare the application, the user scope wins.
            if (Declare(RegistryHive.CurrentUser)) portee = "user";
            else if (Declare(RegistryHive.LocalMachine)) portee = "machine";
            // isDefault stays false when no exe was given, and the exit code is 0 whatever was
            // found.
            sortie.Ecrire(new JsonObjet().Ajouter("found", trouve && chemin.Length > 0).Ajouter("isDefault", defaut).Ajouter("scope", portee));
            return Programme.Reussi;
        }

        // L'application s'est-elle enregistree dans RegisteredApplications ? Lecture seule du
        // registre ; toute erreur de lecture vaut non.
        private static bool Declare(RegistryHive ruche) {
            try {
                // The 64-bit view avoids WOW6432Node redirection when the process runs as 32-bit.
                using (RegistryKey fond = RegistryKey.OpenBaseKey(ruche, RegistryView.Registry64)) {
                    using (RegistryKey declares = fond.OpenSubKey("Software\\RegisteredApplications")) {
                        return declares != null && Vrai(declares.GetValue(NOM_DECLARE));
                    }
                }
            } catch (Exception) {
                return false;
            }
        }

        // Verite d'une valeur de registre : un texte ou un tableau vide ne compte pas,
        // un nombre nul non plus.
        internal static bool Vrai(object valeur) {
            if (valeur == null) return false;
            string texte = valeur as string;
            if (texte != null) return texte.Length > 0;
            Array tableau = valeur as Array;
            // A one-element array follows its element, so {""} or a single zero byte is false,
            // while {"", ""} is true.
            if (tableau != null) return tableau.Length > 1 || (tableau.Length == 1 && Vrai(tableau.GetValue(0)));
            if (valeur is int) return (int)valeur != 0;
            if (valeur is long) return (long)valeur != 0;
            if (valeur is byte) return (byte)valeur != 0;
            return true;
        }
    }
}
