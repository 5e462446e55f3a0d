/*
 * Converts office files to PDF or to older formats by starting the matching Office application
 * through COM and driving it with late-bound dynamic calls. Pdf and Ancien read the command
 * arguments and check the type. They then either hand off to one routine per application or do the
 * save inline. Each path opens the input, exports or saves it, and quits the application in a
 * finally block, so the process is released on error too. The Excel and PowerPoint routines also
 * return the visible sheet names with page counts, or the visible slide titles, which Pdf writes
 * out as JSON. Any exception raised after validation goes to Programme.Echouer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EtabliOutils
{
    internal static class Office
    {
        internal static int Pdf(Arguments arguments, Sortie sortie)
        {
            string entree = arguments.Requis("entree");
            string pdf = arguments.Requis("sortie");
            string type = arguments.Requis("type");
            // Later code only compares commentaires with 1. Any other value, 0 included, leaves
            // comments out, while signets goes to the Word export unchanged.
            int commentaires = arguments.Entier("commentaires");
            int signets = arguments.Entier("signets");
            // An absent docx becomes an empty string, which Word reads as no modern copy wanted.
            string docx = arguments.Optionnel("docx") ?? "";
            // This check sits outside the try, so an unknown type escapes as a UsageException
            // instead of going through Programme.Echouer.
            if (type != "word" && type != "excel" && type != "powerpoint")
            {
                throw new UsageException("Type inconnu : " + type);
            }
            try
            {
                JsonObjet donnees = new JsonObjet();
                // Word returns nothing, so for that type an empty object is written, whereas Excel
                // adds a sheets list and PowerPoint a slides list.
                if (type == "word")
                {
                    Word(entree, pdf, commentaires, signets, docx);
                }
                else if (type == "excel")
                {
                    donnees.Ajouter("sheets", Excel(entree, pdf, commentaires));
                }
                else
                {
                    donnees.Ajouter("slides", PowerPoint(entree, pdf, commentaires));
                }
                sortie.Ecrire(donnees);
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }

        internal static int Ancien(Arguments arguments, Sortie sortie)
        {
            string entree = arguments.Requis("entree");
            string sortieFichier = arguments.Requis("sortie");
            string type = arguments.Requis("type");
            if (type != "doc" && type != "xls")
            {
                throw new UsageException("Type inconnu : " + type);
            }
            try
            {
                // The doc case is handled inline and returns early. Since the type was validated
                // above, anything reaching the Excel block is xls.
                if (type == "doc")
                {
                    dynamic application = Com("Word.Application");
                    application.Visible = false;
                    application.DisplayAlerts = 0;
                    application.AutomationSecurity = 3;
                    try
                    {
                        dynamic document = application.Documents.Open(entree, false, true);
                        document.SaveAs2(sortieFichier, 0);
                        document.Close(false);
                    }
                    finally
                    {
                        // Quit runs even when Open or SaveAs throws, and the exception then
                        // reaches the outer catch.
                        application.Quit();
                    }
                    sortie.Ecrire(new JsonObjet());
                    return Programme.Reussi;
                }
                dynamic excel = Com("Excel.Application");
                excel.Visible = false;
                excel.DisplayAlerts = false;
                excel.AutomationSecurity = 3;
                try
                {
                    dynamic workbook = excel.Workbooks.Open(entree, 0, true);
                    workbook.SaveAs(sortieFichier, 56);
                    workbook.Close(false);
                }
                finally
                {
                    excel.Quit();
                }
                sortie.Ecrire(new JsonObjet());
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }

        private static void Word(string entree, string pdf, int commentaires, int signets, string docx)
        {
            dynamic application = Com("Word.Application");
            application.Visible = false;
            application.DisplayAlerts = 0;
            application.AutomationSecurity = 3;
            try
            {
                dynamic document = application.Documents.Open(entree, false, true);
                // Only commentaires equal to 1 changes the comment setting passed to the export.
                // For example, 1 gives 7 and 2 gives 0.
                int comments = commentaires == 1 ? 7 : 0;
                document.ExportAsFixedFormat(pdf, 17, false, 0, 0, 1, 1, comments, true, true, signets, true, true, false);
                // The copy is saved after the PDF export, from the same open document.
                if (docx.Length > 0)
                {
                    document.SaveAs2(docx, 16);
                }
                // If the export or the copy throws, Close is skipped, but the finally still quits
                // Word.
                document.Close(false);
            }
            finally
            {
                application.Quit();
            }
        }

        private static List<object> Excel(string entree, string pdf, int commentaires)
        {
            dynamic application = Com("Excel.Application");
            application.Visible = false;
            application.DisplayAlerts = false;
            application.AutomationSecurity = 3;
            try
            {
                dynamic workbook = application.Workbooks.Open(entree, 0, true);
                List<object> sheets = new List<object>();
                foreach (dynamic sheet in workbook.Worksheets)
                {
                    // A sheet is listed only when PasVrai returns false for its Visible value,
                    // that is, true or -1. For example, 0 or 2 skips the sheet.
                    if (!PasVrai(sheet.Visible))
                    {
                        if (commentaires == 1)
                        {
                            // A failure to set comment printing is ignored, so one sheet cannot
                            // stop the listing.
                            try { sheet.PageSetup.PrintComments = 1; } catch (Exception) { }
                        }
                        object pages = 1;
                        // When reading the page count throws, the preset 1 is reported instead.
                        try { pages = sheet.PageSetup.Pages.Count; } catch (Exception) { }
                        sheets.Add(new JsonObjet().Ajouter("name", Convert.ToString(sheet.Name, CultureInfo.InvariantCulture))
                            .Ajouter("pages", Convert.ToInt32(pages, CultureInfo.InvariantCulture)));
                    }
                }
                // The export runs after the loop, so any PrintComments settings made above are
                // already on the workbook when it is written.
                workbook.ExportAsFixedFormat(0, pdf);
                workbook.Close(false);
                return sheets;
            }
            finally
            {
                application.Quit();
            }
        }

        private static List<object> PowerPoint(string entree, string pdf, int commentaires)
        {
            dynamic application = Com("PowerPoint.Application");
            application.AutomationSecurity = 3;
            try
            {
                dynamic presentation = application.Presentations.Open(entree, true, false, false);
                List<object> slides = new List<object>();
                foreach (dynamic diapositive in presentation.Slides)
                {
                    // The title stays empty when the slide has none or reading it throws. It is
                    // read for every slide but added only for slides that are not hidden.
                    string title = "";
                    try
                    {
                        if (Convert.ToInt32(diapositive.Shapes.HasTitle, CultureInfo.InvariantCulture) != 0)
                        {
                            title = Convert.ToString(diapositive.Shapes.Title.TextFrame.TextRange.Text, CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (PasVrai(diapositive.SlideShowTransition.Hidden))
                    {
                        slides.Add(title);
                    }
                }
                bool exporte = false;
                // Export falls back in three steps: ExportAsFixedFormat2 only when comments are
                // wanted, then ExportAsFixedFormat, then SaveAs.
                if (commentaires == 1)
                {
                    try
                    {
                        presentation.ExportAsFixedFormat2(pdf, 2, 1, 0, 1, 1, 0, null, 1, "", true, true, true, true, false, true);
                        exporte = true;
                    }
                    catch (Exception)
                    {
                        /* En problème, l'export PDF normal est tenté juste après. */
                    }
                }
                if (!exporte)
                {
                    try
                    {
                        presentation.ExportAsFixedFormat(pdf, 2, 1, 0, 1, 1, 0, null, 1, "", true, true, true, true, false);
                    }
                    catch (Exception)
                    {
                        // If this SaveAs also throws, the exception propagates and Close is
                        // skipped, but PowerPoint is still quit.
                        presentation.SaveAs(pdf, 32);
                    }
                }
                presentation.Close();
                return slides;
            }
            finally
            {
                application.Quit();
            }
        }

        private static bool PasVrai(object valeur)
        {
            // A bool is negated directly, and anything else is converted to an integer and
            // compared with -1. For example, true gives false, -1 gives false, and 0 gives true.
            return valeur is bool ? !(bool)valeur : !(Convert.ToInt32(valeur, CultureInfo.InvariantCulture) == -1);
        }

        private static object Com(string programme)
        {
            // With throwOnError set to true, an unregistered program ID throws, and the callers'
            // catch reports the failure.
            return Activator.CreateInstance(Type.GetTypeFromProgID(programme, true));
        }
    }
}
