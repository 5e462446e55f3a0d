/*
 * Reads hardware identifiers and writes them as the serial, uuid, guid and error fields. The
 * baseboard serial and the product UUID come from WMI through Propriete, whose instance values
 * Joindre and Texte flatten to text. MachineGuid comes from the 64-bit registry view. A WMI
 * failure fills error and makes the exit code 1; a registry failure only leaves guid empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace EtabliOutils
{
    // Identifiants matériels de la machine : numéro de série de la carte mère,
    // UUID du produit et MachineGuid de Windows.
    static class Empreinte
    {
        internal static int Executer(Arguments arguments, Sortie sortie)
        {
            string serie = "";
            string identifiant = "";
            string machine = "";
            string erreur = "";
            try
            {
                string serieLue = Propriete("Win32_BaseBoard", "SerialNumber");
                string identifiantLu = Propriete("Win32_ComputerSystemProduct", "UUID");
                // Assigned only after both reads succeed, so if the UUID read fails, the serial is
                // not reported either.
                serie = serieLue;
                identifiant = identifiantLu;
            }
            catch (Exception erreurWmi)
            {
                erreur = Programme.Message(erreurWmi);
                if (erreur.Length == 0)
                {
                    // An empty message falls back to the exception's type name, so error stays
                    // non-empty and the exit code stays 1.
                    erreur = erreurWmi.GetType().Name;
                }
            }
            try
            {
                machine = MachineGuid();
            }
            catch (Exception)
            {
                machine = "";
            }
            sortie.Ecrire(new JsonObjet()
                .Ajouter("serial", serie)
                .Ajouter("uuid", identifiant)
                .Ajouter("guid", machine)
                .Ajouter("error", erreur));
            return erreur.Length > 0 ? Programme.Echec : Programme.Reussi;
        }

        static string Propriete(string classe, string propriete)
        {
            ManagementScope portee = new ManagementScope(@"\\.\root\cimv2");
            portee.Connect();
            EnumerationOptions options = new EnumerationOptions();
            // Deep enumeration also returns instances of subclasses of the class.
            options.EnumerateDeep = true;
            List<object> valeurs = new List<object>();
            using (ManagementClass classeWmi = new ManagementClass(portee, new ManagementPath(classe), null))
            using (ManagementObjectCollection instances = classeWmi.GetInstances(options))
            {
                foreach (ManagementBaseObject instance in instances)
                {
                    // Each instance is disposed once its property value has been read; the value
                    // is kept in the list.
                    using (instance)
                    {
                        valeurs.Add(instance[propriete]);
                    }
                }
            }
            return Joindre(valeurs);
        }

        // Valeurs de toutes les instances, jointes par une espace.
        internal static string Joindre(IList<object> valeurs)
        {
            // No instance gives "", one gives its value unchanged, and several give, for example,
            // "A B" for the values A and B.
            if (valeurs.Count == 0)
            {
                return "";
            }
            if (valeurs.Count == 1)
            {
                return Texte(valeurs[0]);
            }
            string[] morceaux = new string[valeurs.Count];
            for (int i = 0; i < valeurs.Count; i++)
            {
                morceaux[i] = Texte(valeurs[i]);
            }
            return string.Join(" ", morceaux);
        }

        // Valeur convertie en texte, culture invariante ; tableaux aplatis (pour
        // qu'un octet vaille « 18 », pas « System.Byte[] »).
        internal static string Texte(object valeur)
        {
            if (valeur == null)
            {
                return "";
            }
            string texte = valeur as string;
            if (texte != null)
            {
                return texte;
            }
            Array tableau = valeur as Array;
            if (tableau != null)
            {
                // Elements are converted recursively, so nested arrays flatten too: a byte array
                // {1, 18} gives "1 18".
                string[] morceaux = new string[tableau.Length];
                for (int i = 0; i < tableau.Length; i++)
                {
                    morceaux[i] = Texte(tableau.GetValue(i));
                }
                return string.Join(" ", morceaux);
            }
            // Invariant culture keeps numbers the same whatever the user's regional settings.
            return Convert.ToString(valeur, CultureInfo.InvariantCulture);
        }

        static string MachineGuid()
        {
            // Vue 64 bits explicite : un processus 32 bits lirait sinon la vue
            // redirigée du registre.
            using (RegistryKey racine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey cle = racine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                // A missing key gives an empty guid rather than an exception.
                if (cle == null)
                {
                    return "";
                }
                return Texte(cle.GetValue("MachineGuid"));
            }
        }
    }
}
