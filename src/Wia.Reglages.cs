/*
 * Reads scan settings from the arguments, takes the first device of type 1 (or the first whose
 * name matches), connects to it, and configures feed, page size and its first item's intent,
 * resolution, origin, area, brightness and contrast. It then transfers pages in a loop, converting
 * each to PNG when intention is 4 and to JPEG otherwise, and saves them to the folder. The result
 * is JSON with the page count and a simplex flag, or a short status such as nodevice, nofeeder or
 * empty.
 */
using System;
using System.IO;

namespace EtabliOutils {
	internal static partial class Wia {
		internal static int Reglages(Arguments arguments, Sortie sortie) {
			string dossier = arguments.Requis("dossier");
			// An empty name makes the first type-1 device match.
			string nom = arguments.Optionnel("nom") ?? "";
			int dpi = arguments.Entier("dpi");
			int intention = arguments.Entier("intention");
			int largeur = arguments.Entier("largeur");
			int hauteur = arguments.Entier("hauteur");
			string src = arguments.Requis("source");
			string papier = arguments.Requis("papier");
			int luminosite = arguments.Entier("luminosite");
			int contraste = arguments.Entier("contraste");
			try {
				dynamic gestionnaire = Com("WIA.DeviceManager");
				dynamic scanner = null;
				foreach (dynamic d in gestionnaire.DeviceInfos) {
					if (Entier(d.Type) == SCANNER) {
						if (nom.Length == 0 || Egal(d.Properties["Name"].Value, nom)) {
							scanner = d;
							break;
						}
					}
				}
				if (scanner == null) return Etat(sortie, "nodevice");
				dynamic device = scanner.Connect();
				// Set when duplex was asked for but the device can only feed single-sided.
				bool simplex = false;
				dynamic source = Trouver(device.Properties, 3088);
				dynamic capacites = Trouver(device.Properties, 3086);
				if (Egal(src, "flatbed")) {
					if (source != null) {
						Essayer(source, 2);
					}
				} else {
					// Any source other than flatbed needs the source property and, when
					// capabilities are reported, their bit 1.
					if (source == null || (capacites != null && (Entier(capacites.Value) & 1) == 0)) return Etat(sortie, "nofeeder");
					int alimentation = 1;
					if (Egal(src, "duplex")) {
						if (capacites != null && (Entier(capacites.Value) & 4) != 0) {
							// If setting 5 later throws, the catch falls back to 1 and marks
							// simplex.
							alimentation = 5;
						} else {
							simplex = true;
						}
					}
					try { source.Value = alimentation; } catch {
						if (alimentation == 5) {
							simplex = true;
							Essayer(source, 1);
						}
					}
					dynamic nombre = Trouver(device.Properties, 3096);
					if (nombre != null) {
						Essayer(nombre, 1);
					}
					// "bed" leaves page size alone, and errors while setting it are ignored; sizes
					// other than a4 or letter use 2 with explicit width and height.
					if (!Egal(papier, "bed")) {
						dynamic formatPapier = Trouver(device.Properties, 3097);
						if (formatPapier != null) {
							try {
								if (Egal(papier, "a4")) {
									formatPapier.Value = 0;
								} else if (Egal(papier, "letter")) {
									formatPapier.Value = 1;
								} else {
									formatPapier.Value = 2;
									Regler(device.Properties, 3098, largeur);
									Regler(device.Properties, 3099, hauteur);
								}
							} catch { }
						}
					}
				}
				dynamic item = device.Items[1];
				var proprietes = item.Properties;
				Regler(proprietes, 6146, intention);
				Regler(proprietes, 6147, dpi);
				Regler(proprietes, 6148, dpi);
				Regler(proprietes, 6149, 0);
				Regler(proprietes, 6150, 0);
				// The resolution is read back after setting it, so the area is computed from the
				// value the device accepted.
				double resolutionX = Reel(Valeur(Trouver(proprietes, 6147)));
				double resolutionY = Reel(Valeur(Trouver(proprietes, 6148)));
				Zone(proprietes, 6151, largeur, resolutionX);
				Zone(proprietes, 6152, hauteur, resolutionY);
				Relatif(proprietes, 6154, luminosite);
				Relatif(proprietes, 6155, contraste);
				string format = intention == 4 ? PNG : JPEG;
				string extension = intention == 4 ? "png" : "jpg";
				int pages = 0;
				for (;;) {
					dynamic image;
					try {
						image = item.Transfer();
					} catch (Exception erreur) {
						// After at least one saved page, a failed transfer ends the feed; on the
						// first transfer, only CHARGEUR_VIDE becomes "empty".
						if (pages > 0) break;
						if (Code(erreur, CHARGEUR_VIDE)) return Etat(sortie, "empty");
						throw;
					}
					if (!Egal(image.FormatID, format)) {
						dynamic traitement = Com("WIA.ImageProcess");
						image = Convertir(traitement, image, format, extension == "jpg");
					}
					pages++;
					// The first page is saved as page0001.png or page0001.jpg.
					image.SaveFile(Path.Combine(dossier, "page" + pages.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "." + extension));
					// Flatbed stops after one page, and feeders stop at 1000 pages.
					if (!Egal(src, "flatbed") && pages < 1000) continue;
					break;
				}
				sortie.Ecrire(new JsonObjet()
					.Ajouter("status", "ok")
					.Ajouter("pages", pages)
					.Ajouter("simplex", simplex));
				return Programme.Reussi;
			} catch (Exception erreur) { return Programme.Echouer(sortie, erreur); }
		}
	}
}
