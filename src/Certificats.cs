/*
 * Lists, uses and installs the user's signing certificates in the CurrentUser\My store. Lister
 * keeps certificates that have a private key, are within their validity dates and pass
 * PropreASigner, and writes each thumbprint with the chain from Chaine. Signer answers one request
 * per line on standard input until input ends: Trouver resolves the thumbprint and SignerAvec
 * signs. Importer reads a password and a base64 PKCS#12 file from standard input, persists it in
 * the store and writes its thumbprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EtabliOutils
{
    // Certificats et signatures.
    //
    //   certificats      lister les certificats de signature du magasin CurrentUser\My
    //   signer           service de signature : une `empreinte base64-empreinte[ poignée]`
    //                      par ligne sur l'entrée standard → `OK base64-signature`,
    //                      `EC base64-signature` ou `ERR message` sur la sortie
    //   importer         installer un fichier PKCS#12 (mot de passe puis base64 sur
    //                      l'entrée standard, thumbprint imprimé)
    static class Certificats
    {
        /// <summary>
        /// Extended key usage OIDs that, on their own, do not make a certificate eligible for
        /// signing; PropreASigner checks against them.
        /// </summary>
        static readonly string[] TECHNIQUES =
        {
            "1.3.6.1.5.5.7.3.1",
            "1.3.6.1.5.5.7.3.3",
            "1.3.6.1.5.5.7.3.8",
            "1.3.6.1.5.5.7.3.9",
        };

        internal static int Lister(Arguments arguments, Sortie sortie)
        {
            List<object> resultats = new List<object>();
            X509Store magasin = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            magasin.Open(OpenFlags.ReadOnly);
            try
            {
                // Compared in local time, which is also how X509Certificate2 reports NotBefore and
                // NotAfter.
                DateTime maintenant = DateTime.Now;
                foreach (X509Certificate2 certificat in magasin.Certificates)
                {
                    if (!certificat.HasPrivateKey ||
                        certificat.NotAfter < maintenant ||
                        certificat.NotBefore > maintenant ||
                        !PropreASigner(certificat))
                    {
                        continue;
                    }
                    resultats.Add(new JsonObjet()
                        .Ajouter("thumbprint", certificat.Thumbprint)
                        .Ajouter("chain", Chaine(certificat)));
                }
            }
            finally
            {
                magasin.Close();
            }
            sortie.Ecrire(resultats);
            return Programme.Reussi;
        }

        /// <summary>
        /// If a key usage extension is present, it must carry DigitalSignature or NonRepudiation.
        /// With no EKU extension, or an empty one, the certificate passes. Otherwise it passes as
        /// soon as one EKU lies outside TECHNIQUES. Example: an EKU list holding only one
        /// TECHNIQUES OID returns false, while that OID plus any other OID returns true.
        /// </summary>
        internal static bool PropreASigner(X509Certificate2 certificat)
        {
            X509KeyUsageExtension usage = null;
            X509EnhancedKeyUsageExtension techniques = null;
            foreach (X509Extension extension in certificat.Extensions)
            {
                // Only the first extension of each kind is kept.
                if (usage == null) usage = extension as X509KeyUsageExtension;
                if (techniques == null) techniques = extension as X509EnhancedKeyUsageExtension;
            }
            if (usage != null &&
                (usage.KeyUsages & (X509KeyUsageFlags.NonRepudiation |
                                    X509KeyUsageFlags.DigitalSignature)) == 0)
            {
                return false;
            }
            if (techniques == null || techniques.EnhancedKeyUsages.Count == 0)
            {
                return true;
            }
            foreach (Oid technique in techniques.EnhancedKeyUsages)
            {
                if (Array.IndexOf(TECHNIQUES, technique.Value) < 0)
                {
                    return true;
                }
            }
            // Reached when every EKU was in TECHNIQUES.
            return false;
        }

        // Certificats de la chaîne, du signataire à l'autorité racine, en DER
        // base64. Aucune vérification de révocation : hors ligne, chaque consultation
        // de CRL échouerait et ferait attendre le dialogue une dizaine de secondes.
        internal static List<object> Chaine(X509Certificate2 certificat)
        {
            List<object> resultat = new List<object>();
            X509Chain chaine = new X509Chain();
            try
            {
                chaine.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chaine.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(3);
                // The Build result is ignored: an untrusted or partial chain still yields its
                // elements, from the certificate itself up to the last one found.
                chaine.Build(certificat);
                foreach (X509ChainElement element in chaine.ChainElements)
                {
                    resultat.Add(Convert.ToBase64String(element.Certificate.RawData));
                }
            }
            finally
            {
                chaine.Reset();
            }
            // Fallback so the list is never empty: the certificate on its own.
            if (resultat.Count == 0)
            {
                resultat.Add(Convert.ToBase64String(certificat.RawData));
            }
            return resultat;
        }

        // Service de signature, dont le protocole est en en-tête de Certificats.cs.
        // Empreinte et signature sont échangées en base64 : jamais de séparateur
        // supplémentaire à échapper, et aucune limite de longueur.
        internal static int Signer(Arguments arguments, Sortie sortie)
        {
            Fenetres.AbsorberMasquage();
            StreamReader entree = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // Replies bypass Console.Out and are written with a bare \n, then flushed, so the
            // caller gets each line as soon as it is produced.
            Stream sortieBrute = Console.OpenStandardOutput();
            string demande = entree.ReadLine();
            while (demande != null)
            {
                string reponse;
                try
                {
                    // A failing request becomes an ERR line and the loop moves on; only the end of
                    // input stops it.
                    reponse = Signer(demande);
                }
                catch (Exception erreur)
                {
                    reponse = "ERR " + Programme.Message(erreur);
                }
                byte[] octets = Encoding.UTF8.GetBytes(reponse + "\n");
                sortieBrute.Write(octets, 0, octets.Length);
                sortieBrute.Flush();
                demande = entree.ReadLine();
            }
            return Programme.Reussi;
        }

        static string Signer(string demande)
        {
            // Example: "AB12 cXdl 1234" gives thumbprint AB12, the hash bytes from cXdl and parent
            // window 1234.
            string[] champs = demande.Split(' ');
            if (champs.Length < 2)
            {
                throw new FormatException("Demande de signature incomplète.");
            }
            X509Certificate2 certificat = Trouver(champs[0]);
            byte[] empreinte = Convert.FromBase64String(champs[1]);
            // A third field that is not plain decimal digits gives IntPtr.Zero from Poignee, which
            // means no parent window.
            IntPtr fenetre = champs.Length > 2 ? Fenetres.Poignee(champs[2]) : IntPtr.Zero;
            return SignerAvec(certificat, empreinte, fenetre);
        }

        static X509Certificate2 Trouver(string empreinte)
        {
            X509Store magasin = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            magasin.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 certificat in magasin.Certificates)
                {
                    // Case is ignored, so a lower-case hex thumbprint from the caller matches the
                    // store's form.
                    if (string.Equals(certificat.Thumbprint, empreinte, StringComparison.OrdinalIgnoreCase))
                    {
                        return certificat;
                    }
                }
            }
            finally
            {
                magasin.Close();
            }
            // Reached only when nothing matches; inside the signing loop, this message becomes an
            // ERR reply.
            throw new CryptographicException(
                "Certificat introuvable dans le magasin de Windows : " + empreinte + ".");
        }

        // Signature de l'empreinte par la clé privée du certificat. RSA : PKCS#1
        // v1.5 + SHA-256 (retour « OK »). Courbe elliptique : l'empreinte telle
        // quelle (retour « EC »). `fenetre` non nul : la fenêtre hôte est mise
        // en parent de la boîte de vérification de la clé privée (clés protégées).
        internal static string SignerAvec(X509Certificate2 certificat, byte[] empreinte, IntPtr fenetre)
        {
            // RSA is tried first. A certificate with neither an RSA nor an ECDSA private key
            // throws a CryptographicException with the message NORSA.
            RSA cleRsa = certificat.GetRSAPrivateKey();
            if (cleRsa == null)
            {
                ECDsa cleEc = certificat.GetECDsaPrivateKey();
                if (cleEc == null)
                {
                    throw new CryptographicException("NORSA");
                }
                ECDsaCng cleCng = cleEc as ECDsaCng;
                if (cleCng != null && fenetre != IntPtr.Zero)
                {
                    Parent(cleCng.Key, fenetre);
                }
                // The hash bytes are signed as they arrive; no hash algorithm is named on this
                // path. Each request gets its own key object, disposed once it has signed.
                using (cleEc) { return "EC " + Convert.ToBase64String(cleEc.SignHash(empreinte)); }
            }
            RSACng cng = cleRsa as RSACng;
            if (cng != null && fenetre != IntPtr.Zero)
            {
                Parent(cng.Key, fenetre);
            }
            // SHA-256 is named for the PKCS#1 padding, so the incoming bytes are expected to be a
            // 32-byte SHA-256 digest.
            using (cleRsa)
            {
                return "OK " + Convert.ToBase64String(
                    cleRsa.SignHash(empreinte, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>
        /// Errors from setting the parent window are swallowed, so signing goes on without a parent
        /// window.
        /// </summary>
        static void Parent(System.Security.Cryptography.CngKey cle, IntPtr fenetre)
        {
            try
            {
                cle.ParentWindowHandle = fenetre;
            }
            catch (Exception)
            {
                // Les fournisseurs logiciels ne supportent pas toujours la propriété.
            }
        }

        // Installe un fichier PKCS#12 dans CurrentUser\My. Le mot de passe et le
        // fichier arrivent sur l'entrée standard (mot de passe en première ligne,
        // certificat encodé en base64 sur la seconde), jamais sur la ligne de
        // commande. Le thumbprint est imprimé, pour la vérification qui suit.
        internal static int Importer(Arguments arguments, Sortie sortie)
        {
            StreamReader entree = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string motDePasse = entree.ReadLine();
            string p12 = entree.ReadLine();
            // Missing input throws before the try, so it does not go through Echouer.
            if (motDePasse == null || p12 == null)
            {
                throw new UsageException("Mot de passe et certificat (base64) attendus sur l'entrée standard.");
            }
            try
            {
                X509Certificate2 certificat = new X509Certificate2(
                    Convert.FromBase64String(p12), motDePasse,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                X509Store magasin = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                magasin.Open(OpenFlags.ReadWrite);
                try
                {
                    magasin.Add(certificat);
                }
                finally
                {
                    magasin.Close();
                }
                sortie.Ecrire(new JsonObjet().Ajouter("thumbprint", certificat.Thumbprint));
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }
    }
}
