/*
 * Reads a tab-separated page manifest and prints each listed image as one page through a
 * PrintDocument. Print sets up a named printer with no dialog: copies are clamped to 1..999, and
 * duplex and print-to-file are optional. It returns 2 when the printer name is not valid and 0
 * otherwise. Ask shows the print dialog, optionally owned by a window handle, and returns CANCEL,
 * INVALID or OK: followed by the chosen printer. Both end in Run, whose two event handlers share
 * one page index: QueryPageSettings chooses paper, orientation and tray for a line, then PrintPage
 * draws that line's image and advances the index.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;

// ------------------------------------------------------------------
// EtabliPrint -- impression native (PrintDocument).
//
// Le manifeste contient une ligne par page :
//   chemin-de-l'image \t largeur \t hauteur \t bac
// La largeur et la hauteur servent a CHOISIR le format de papier a
// l'impression (paysage / portrait automatique).
// ------------------------------------------------------------------
namespace EtabliOutils {

  internal static class EtabliPrint {

    // -- impression silencieuse -----------------------------------
    public static int Print(string printer, string name, int copies,
                            string duplex, string manifest, string toFile) {
      string[] lines = File.ReadAllLines(manifest, Encoding.UTF8);

      PrintDocument doc = new PrintDocument();
      doc.DocumentName = name;
      // Mono throws on a name that CUPS does not list, once it is stored; IsValid then decides.
      try { doc.PrinterSettings.PrinterName = printer; } catch (NullReferenceException) { }

      if (!doc.PrinterSettings.IsValid) return 2;

      // Copies is a short, and the clamp keeps the cast in range: for example, 0 becomes 1 and
      // 5000 becomes 999.
      doc.PrinterSettings.Copies  = (short) Math.Max(1, Math.Min(999, copies));
      doc.PrinterSettings.Collate = true;

      // Any other duplex value, null included, leaves the printer's duplex setting unchanged.
      if (duplex == "long")       doc.PrinterSettings.Duplex = Duplex.Vertical;
      else if (duplex == "short") doc.PrinterSettings.Duplex = Duplex.Horizontal;

      if (!string.IsNullOrEmpty(toFile)) {
        doc.PrinterSettings.PrintToFile    = true;
        doc.PrinterSettings.PrintFileName = toFile;
      }

      Run(doc, lines);
      return 0;
    }

    // -- boite de dialogue Windows --------------------------------
    public static string Ask(string preferred, string name,
                             string manifest, string owner) {
      string[] lines = File.ReadAllLines(manifest, Encoding.UTF8);

      PrintDocument doc = new PrintDocument();
      doc.DocumentName = name;

      if (!string.IsNullOrEmpty(preferred)) {
        try { doc.PrinterSettings.PrinterName = preferred; } catch (NullReferenceException) { }
        // An unknown preferred name is replaced by new default settings, so the dialog opens on
        // the default printer rather than an invalid one.
        if (!doc.PrinterSettings.IsValid) {
          doc.PrinterSettings = new PrinterSettings();
          // Mono keeps the old printer's page settings, where .NET takes the new printer's.
          doc.DefaultPageSettings = doc.PrinterSettings.DefaultPageSettings;
        }
      }

      PrintDialog dlg = new PrintDialog();
      dlg.UseEXDialog      = true;
      dlg.AllowSomePages   = false;   // le manifeste EST le document
      dlg.AllowSelection   = false;
      dlg.AllowCurrentPage = false;
      dlg.AllowPrintToFile = false;
      dlg.Document         = doc;

      // Propriétaire : handle de fenêtre passé en argument (0 = aucun).
      long ownerValue;
      // A handle that does not parse, or that parses to zero, shows the dialog with no owner
      // window.
      DialogResult result = (long.TryParse(owner, out ownerValue) && ownerValue != 0)
        ? dlg.ShowDialog(new EtabliOutils.Fenetres.Proprietaire(new IntPtr(ownerValue)))
        : dlg.ShowDialog();

      if (result != DialogResult.OK) return "CANCEL";

      if (!doc.PrinterSettings.IsValid) return "INVALID";

      Run(doc, lines);
      return "OK:" + doc.PrinterSettings.PrinterName;
    }

    // -- moteur d'impression --------------------------------------
    private static void Run(PrintDocument doc, string[] lines) {
      // StandardPrintController prints without the progress window that the default Windows Forms
      // controller shows.
      doc.PrintController = new StandardPrintController();

      // Both handlers read lines[index], and only PrintPage increments it, so the settings chosen
      // for a page and the image drawn on it come from the same manifest line.
      int index = 0;

      doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e) {
        // Le manifeste donne les cotes voulues en pouces.
        string[] col = lines[index].Split('\t');
        double w = double.Parse(col[1],
          System.Globalization.CultureInfo.InvariantCulture);
        double h = double.Parse(col[2],
          System.Globalization.CultureInfo.InvariantCulture);
        bool paysage = (w > h);

        // For example, an 8.27 x 11.69 inch line gives petit 827 and grand 1169. Sizes are always
        // compared with the short side as Width, whatever the orientation.
        double petit = Math.Min(w, h) * 100;     // l'unite d'impression,
        double grand = Math.Max(w, h) * 100;     // c'est le centieme de pouce

        PaperSize choix = null;
        // The first listed size whose two sides are each within 12 hundredths of an inch of the
        // wanted sides is taken.
        foreach (PaperSize p in doc.PrinterSettings.PaperSizes) {
          if (Math.Abs(p.Width  - petit) <= 12 &&
              Math.Abs(p.Height - grand) <= 12) {
            choix = p;
            break;
          }
        }

        // With no match, a custom size is built from the rounded sides in portrait order, and
        // Landscape turns the page when the width exceeds the height.
        e.PageSettings.PaperSize = choix ?? new PaperSize("Custom",
            (int) Math.Round(petit), (int) Math.Round(grand));
        e.PageSettings.Landscape = paysage;

        // Bac impose par la quatrieme colonne, quand elle est renseignee.
        if (col.Length > 3 && col[3].Length > 0) {
          // The tray name must equal SourceName exactly; a name that matches nothing leaves the
          // page's default source.
          foreach (PaperSource src in doc.PrinterSettings.PaperSources) {
            if (src.SourceName == col[3]) {
              e.PageSettings.PaperSource = src;
              break;
            }
          }
        }
      };

      doc.PrintPage += delegate(object s, PrintPageEventArgs e) {
        string[] col  = lines[index].Split('\t');
        using (System.Drawing.Image photo = System.Drawing.Image.FromFile(col[0])) {
          // Le Graphics demarre a la zone imprimable : on recule des
          // marges materielles de l'imprimante pour caler l'image sur
          // le bord du papier.
          float mx = e.PageSettings.HardMarginX;
          float my = e.PageSettings.HardMarginY;

          // Drawing at minus the hard margins moves the image origin to the paper edge, and Bounds
          // stretches the image over the whole page, taking orientation into account.
          e.Graphics.DrawImage(photo, -mx, -my,
                               e.PageSettings.Bounds.Width,
                               e.PageSettings.Bounds.Height);
        }

        index++;
        // Printing ends after the last manifest line has been drawn.
        e.HasMorePages = index < lines.Length;
      };

      doc.Print();
    }
  }
}
