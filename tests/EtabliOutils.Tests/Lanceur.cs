/*
 * Launches EtabliOutils.exe under mono, or any other program, for the tests, and collects exit
 * code, standard output and standard error. Racine is found by walking up from the test binaries
 * to the folder that holds EtabliOutils.csproj. Outil quotes arguments and applies environment
 * changes given as flat name/value pairs. Finir sends optional input, closes standard input, reads
 * both streams and waits with a time limit. Lancer and Executer combine the two, and Executer
 * throws when a tool fails. Dossier gives each caller a fresh temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EtabliOutils.Tests
{
    /// <summary>Starts the built EtabliOutils.exe under mono, as a user does.</summary>
    internal sealed class Resultat
    {
        /// <summary>
        /// Code is the exit code, Sortie the trimmed standard output, and Erreur the standard error
        /// as read.
        /// </summary>
        internal int Code;
        internal string Sortie;
        internal string Erreur;
        /// <summary>
        /// Used in the message of Executer's exception, so a failing tool shows its code and both
        /// outputs.
        /// </summary>
        public override string ToString() { return "exit " + Code + ": " + Sortie + Erreur; }
    }

    internal static class Lanceur
    {
        /// <summary>
        /// Static fields are initialized in textual order, so Racine is set before Exe is built
        /// from it.
        /// </summary>
        internal static readonly string Racine = TrouverRacine();
        internal static readonly string Exe = Path.Combine(Racine, "bin", "EtabliOutils.exe");

        static string TrouverRacine()
        {
            string dossier = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dossier, "EtabliOutils.csproj")))
            {
                // BaseDirectory ends with a slash. Trimming it makes GetDirectoryName go up one
                // folder instead of only removing the slash.
                dossier = Path.GetDirectoryName(dossier.TrimEnd('/'));
            }
            return dossier;
        }

        internal static Process Demarrer(string[] env, params string[] args)
        {
            string[] tout = new string[args.Length + 1];
            tout[0] = Exe;
            args.CopyTo(tout, 1);
            return Outil(env, "mono", tout);
        }

        /// <summary>Starts any program of this machine (openssl, slapd, lpadmin, xdotool...).</summary>
        internal static Process Outil(string[] env, string programme, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(programme);
            StringBuilder ligne = new StringBuilder();
            // Each argument is wrapped in double quotes with inner quotes escaped, so values with
            // spaces such as "/CN=Autorite de test" stay one argument.
            foreach (string a in args) { ligne.Append(" \"").Append(a.Replace("\"", "\\\"")).Append('"'); }
            info.Arguments = ligne.ToString();
            // Shell execution must be off for stream redirection and for the edited
            // EnvironmentVariables to apply.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Output is decoded as UTF-8 so accented text from the commands compares correctly.
            info.StandardOutputEncoding = Encoding.UTF8;
            // env holds name, value, name, value...; a trailing name without a value is ignored by
            // the i + 1 bound.
            for (int i = 0; env != null && i + 1 < env.Length; i += 2)
            {
                // A null value removes the variable from the inherited environment instead of
                // setting it to an empty string.
                if (env[i + 1] == null) info.EnvironmentVariables.Remove(env[i]);
                else info.EnvironmentVariables[env[i]] = env[i + 1];
            }
            return Process.Start(info);
        }

        internal static Resultat Finir(Process p, string entree = null)
        {
            if (entree != null) { p.StandardInput.Write(entree); }
            // Closing standard input marks the end of input for commands that read it, such as
            // importer and signer, even when nothing was written.
            p.StandardInput.Close();
            // Standard error is read at the same time as standard output, so a child that fills
            // the error pipe cannot block while output is read to the end.
            var erreur = p.StandardError.ReadToEndAsync();
            string sortie = p.StandardOutput.ReadToEnd();
            // After 60 seconds the process is killed. The second wait without a limit makes sure
            // it has fully exited before ExitCode is read.
            if (!p.WaitForExit(60000)) { p.Kill(); }
            p.WaitForExit();
            return new Resultat { Code = p.ExitCode, Sortie = sortie.Trim(), Erreur = erreur.Result };
        }

        internal static Resultat Lancer(params string[] args) { return Finir(Demarrer(null, args)); }

        /// <summary>
        /// Used when the environment must change; the overload above passes none, and with no
        /// arguments at all it runs the exe without a command.
        /// </summary>
        internal static Resultat Lancer(string[] env, params string[] args) { return Finir(Demarrer(env, args)); }

        /// <summary>Runs a program of this machine to its end; a failure stops the test.</summary>
        internal static Resultat Executer(string[] env, string programme, params string[] args)
        {
            Resultat r = Finir(Outil(env, programme, args));
            if (r.Code != 0) { throw new InvalidOperationException(programme + " " + string.Join(" ", args) + ": " + r); }
            return r;
        }

        internal static string Dossier()
        {
            // The GUID in N form gives a 32-hex-digit name, so parallel tests never share a
            // folder.
            string dossier = Path.Combine(Path.GetTempPath(), "etabli-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            return dossier;
        }
    }
}
