/*
 * Sends mail through the MAPI client with EtabliMapi.Send, taking every field from the
 * ETABLI_MAIL_* environment variables. It writes the MAPI return code as mapi, and the exit code
 * stays 0.
 */
namespace EtabliOutils
{
    // Envoi MAPI via EtabliMapi.
    static class Courriel
    {
        internal static int Executer(Arguments arguments, Sortie sortie)
        {
            Fenetres.AbsorberMasquage();
            int resultat = EtabliMapi.Send(
                Programme.Variable("ETABLI_MAIL_PATH"),
                Programme.Variable("ETABLI_MAIL_NAME"),
                Programme.Variable("ETABLI_MAIL_SUBJECT"),
                Programme.Variable("ETABLI_MAIL_BODY"),
                Programme.Variable("ETABLI_MAIL_TO"));
            sortie.Ecrire(new JsonObjet().Ajouter("mapi", resultat));
            return Programme.Reussi;
        }
    }
}
