/*
 * Tests the importer, certificats and signer commands on certificates made with openssl. Each test
 * gets its own folder, a private HOME and a fresh test CA. Certificat issues a certificate for the
 * shared key and exports it as PKCS#12 with password pw. Importer sends the password and the
 * base64 file on standard input, and Installer adds the private key with certmgr and returns the
 * thumbprint. The tests then read the certificats listing and send request lines to signer.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>
    /// importer, certificats and signer with certificates made by openssl, in Mono's store under a
    /// private HOME. Mono's X509Store.Add keeps no private key, so each key is placed with Mono's
    /// own certmgr -importKey after importer, as the README says. Every certificate uses the key in
    /// cle.pem: Mono drops a key whose private exponent is a byte short, which a fresh key is in about
    /// one case in 256.
    /// </summary>
    public class CertificatsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own folder, HOME and
        /// certificate store.
        /// </summary>
        readonly string dossier = Lanceur.Dossier();
        /// <summary>
        /// A null value makes Lanceur remove XDG_CONFIG_HOME from the child's environment, so the
        /// tools see only the private HOME.
        /// </summary>
        readonly string[] env;
        readonly string ca, caCle;
        static readonly string Cle = Path.Combine(Lanceur.Racine, "tests", "EtabliOutils.Tests", "cle.pem");

        public CertificatsTests()
        {
            string home = Path.Combine(dossier, "home");
            Directory.CreateDirectory(home);
            env = new[] { "HOME", home, "XDG_CONFIG_HOME", null };
            ca = Path.Combine(dossier, "ca.pem");
            caCle = Path.Combine(dossier, "ca.key");
            // The CA is self-signed with a fresh key and marked CA:true with keyCertSign, so it
            // can sign the test certificates.
            Lanceur.Executer(null, "openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", caCle,
                "-out", ca, "-subj", "/CN=Autorite de test", "-days", "30",
                "-addext", "basicConstraints=critical,CA:true", "-addext", "keyUsage=keyCertSign");
        }

        /// <summary>A key and a certificate signed by the test CA; returns the legacy PKCS#12 path.</summary>
        string Certificat(string nom, string extensions, bool expire = false)
        {
            string b = Path.Combine(dossier, nom);
            // Extensions are given on one line with semicolons, so
            // "keyUsage=digitalSignature;extendedKeyUsage=emailProtection" becomes two lines of
            // the extension file.
            File.WriteAllText(b + ".ext", extensions.Replace(";", "\n") + "\n");
            // Every request uses the shared cle.pem key, with the name doubling as the subject CN
            // and as the base of every file name.
            Lanceur.Executer(null, "openssl", "req", "-new", "-key", Cle, "-out", b + ".csr", "-subj", "/CN=" + nom);
            if (expire)
            {
                // openssl 3.0's x509 takes no past dates: openssl ca does.
                File.WriteAllText(b + ".index", "");
                // Minimal openssl ca configuration: an empty index file, a serial file, a policy
                // that requires only a commonName, and an extension section [e] that copies the
                // extension file.
                File.WriteAllText(b + ".cnf", "[ca]\ndefault_ca=d\n[d]\ndatabase=" + b + ".index\nnew_certs_dir="
                    + dossier + "\nserial=" + b + ".serial\ndefault_md=sha256\npolicy=p\nx509_extensions=e\n"
                    + "[p]\ncommonName=supplied\n[e]\n" + File.ReadAllText(b + ".ext"));
                File.WriteAllText(b + ".serial", "10\n");
                // Both validity bounds are fixed in the past, so the certificate is already
                // expired when it is issued.
                Lanceur.Executer(null, "openssl", "ca", "-batch", "-config", b + ".cnf", "-cert", ca, "-keyfile", caCle,
                    "-in", b + ".csr", "-out", b + ".pem", "-startdate", "20200101000000Z", "-enddate", "20200201000000Z");
            }
            else
            {
                Lanceur.Executer(null, "openssl", "x509", "-req", "-in", b + ".csr", "-CA", ca, "-CAkey", caCle,
                    "-days", "30", "-extfile", b + ".ext", "-out", b + ".pem");
            }
            // The PBE and MAC algorithms are named explicitly instead of using openssl's defaults.
            // The password pw is the one Importer and certmgr -p pw use.
            Lanceur.Executer(null, "openssl", "pkcs12", "-export", "-in", b + ".pem", "-inkey", Cle,
                "-out", b + ".p12", "-passout", "pass:pw",
                "-keypbe", "PBE-SHA1-3DES", "-certpbe", "PBE-SHA1-3DES", "-macalg", "sha1");
            return b + ".p12";
        }

        Resultat Importer(string p12, string motDePasse = "pw")
        {
            // Standard input is the password line followed by the base64 of the whole PKCS#12
            // file.
            return Lanceur.Finir(Lanceur.Demarrer(env, "importer"),
                motDePasse + "\n" + Convert.ToBase64String(File.ReadAllBytes(p12)) + "\n");
        }

        /// <summary>importer, then the private key with certmgr; returns the thumbprint.</summary>
        string Installer(string p12)
        {
            Resultat r = Importer(p12);
            Assert.Equal(0, r.Code);
            Lanceur.Executer(env, "certmgr", "-importKey", "-c", "-p", "pw", "My", p12);
            // A SHA-1 thumbprint is 40 hex characters, and it starts right after the fixed
            // {"thumbprint":" prefix.
            return r.Sortie.Substring("{\"thumbprint\":\"".Length, 40);
        }

        static X509Certificate2 Lire(string pem) { return new X509Certificate2(File.ReadAllBytes(pem)); }

        [Fact]
        public void ImportedCertificateIsListedWithItsChainAndSigns()
        {
            string p12 = Certificat("zoe", "keyUsage=digitalSignature;extendedKeyUsage=emailProtection");
            X509Certificate2 zoe = Lire(Path.ChangeExtension(p12, "pem"));
            // The expected thumbprint is .NET's own, in upper case, read from the PEM that was put
            // into the PKCS#12.
            Assert.Equal("{\"thumbprint\":\"" + zoe.Thumbprint + "\"}", Importer(p12).Sortie);
            Lanceur.Executer(env, "certmgr", "-importKey", "-c", "-p", "pw", "My", p12);
            // The CA goes into Mono's CA store as DER, so the listing can build the chain as leaf
            // first, then CA.
            File.WriteAllBytes(ca + ".cer", Lire(ca).RawData);
            Lanceur.Executer(env, "certmgr", "-add", "-c", "CA", ca + ".cer");

            Assert.Equal("[{\"thumbprint\":\"" + zoe.Thumbprint + "\",\"chain\":[\""
                + Convert.ToBase64String(zoe.RawData) + "\",\"" + Convert.ToBase64String(Lire(ca).RawData) + "\"]}]",
                Lanceur.Lancer(env, "certificats").Sortie);

            byte[] empreinte = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
            // The thumbprint is sent in lower case, so lookup must ignore case. The request
            // carries a SHA-256 digest, not the data to sign.
            string demande = zoe.Thumbprint.ToLowerInvariant() + " " + Convert.ToBase64String(empreinte);
            // Four requests: a valid one, a single word, an unknown thumbprint, and the valid one
            // with an extra field. Each gets one output line.
            Resultat r = Lanceur.Finir(Lanceur.Demarrer(env, "signer"),
                demande + "\nseul\nABCD " + Convert.ToBase64String(empreinte) + "\n" + demande + " 0\n");
            string[] lignes = r.Sortie.Split('\n');
            Assert.Equal(4, lignes.Length);
            Assert.Equal("ERR Demande de signature incomplète.", lignes[1]);
            Assert.Equal("ERR Certificat introuvable dans le magasin de Windows : ABCD.", lignes[2]);
            // RSA PKCS#1 v1.5 signatures are deterministic, so the trailing " 0" must leave the
            // answer to the same request unchanged.
            Assert.Equal(lignes[0], lignes[3]);
            Assert.StartsWith("OK ", lignes[0]);
            // The signature after "OK " is checked with the certificate's public key over the same
            // digest, with PKCS#1 padding.
            Assert.True(zoe.GetRSAPublicKey().VerifyHash(empreinte, Convert.FromBase64String(lignes[0].Substring(3)),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ListingSkipsExpiredServerOnlyAndNonSigningCertificates()
        {
            // Of the four installed certificates, the expired one, the serverAuth-only one and the
            // one without digitalSignature must be left out. Only courriel is listed, because its
            // extended key usage includes emailProtection.
            Installer(Certificat("expire", "keyUsage=digitalSignature", expire: true));
            Installer(Certificat("serveur", "extendedKeyUsage=serverAuth"));
            Installer(Certificat("chiffrement", "keyUsage=keyEncipherment"));
            string garde = Installer(Certificat("courriel", "extendedKeyUsage=serverAuth,emailProtection"));
            string sortie = Lanceur.Lancer(env, "certificats").Sortie;
            Assert.StartsWith("[{\"thumbprint\":\"" + garde + "\"", sortie);
            // Splitting on "thumbprint" gives one more piece than there are occurrences, so this
            // checks that exactly one certificate is listed.
            Assert.Equal(1, sortie.Split(new[] { "thumbprint" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ImportRejectsWrongPasswordAndMissingInput()
        {
            Resultat r = Importer(Certificat("zoe", "keyUsage=digitalSignature"), "faux");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("{\"error\":", r.Sortie);
            // With standard input closed empty, importer gets no password or data and must exit
            // with usage code 2.
            Assert.Equal(2, Lanceur.Lancer(env, "importer").Code);
        }
    }
}
