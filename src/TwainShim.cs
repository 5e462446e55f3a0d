/*
 * Implements the two scanning commands on top of the TWAIN Source Manager in twain_32.dll. Lister
 * turns a newline-separated list of source product names into a JSON array, and Numeriser reports
 * the single status word returned by Acquire. Acquire opens the manager with a form handle as
 * parent, picks the named source or the default one, opens and enables it with its own dialog,
 * then runs a Windows Forms message loop. A message filter offers every message to the source; on
 * a transfer-ready event it pulls native images and saves each one as pageNNNN.bmp, and the loop
 * ends when the batch finishes or the source asks to close. Teardown then disables the source,
 * closes it and closes the manager.
 */
namespace EtabliOutils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>Commandes TWAIN de la ligne de commande.</summary>
    internal static class Twain
    {
        internal static int Lister(Arguments arguments, Sortie sortie)
        {
            try
            {
                List<object> sources = new List<object>();
                // List ends every name with \n, so RemoveEmptyEntries drops the last empty piece:
                // "A\nB\n" gives ["A","B"]. A manager that cannot be opened gives "" and an empty
                // array, still with exit code 0.
                string[] lignes = EtabliTwain.List().Split(new char[] { '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (string ligne in lignes) { sources.Add(ligne); }
                sortie.Ecrire(sources);
                return Programme.Reussi;
            }
            catch (Exception e)
            {
                // Exceptions such as a missing twain_32.dll are reported with exit code 1 and a
                // single-line message.
                return Programme.Echouer(sortie, e);
            }
        }

        internal static int Numeriser(Arguments arguments, Sortie sortie)
        {
            // Both arguments are read outside the try, so a missing --source or --dossier reaches
            // Main as UsageException and gives exit code 2, not 1. An empty --source value selects
            // the default source in Acquire.
            string source = arguments.Requis("source");
            string dossier = arguments.Requis("dossier");
            try
            {
                // The status words NODSM, NODEVICE, NOOPEN, CANCEL and OK all mean success at the
                // process level; only exceptions give exit code 1.
                string statut = EtabliTwain.Acquire(source, dossier);
                sortie.Ecrire(new JsonObjet().Ajouter("status", statut));
                return Programme.Reussi;
            }
            catch (Exception e)
            {
                return Programme.Echouer(sortie, e);
            }
        }
    }

    /// <summary>Communication TWAIN avec le Source Manager.</summary>
    internal static class EtabliTwain
    {
        /// <summary>Structure versionnée TWAIN 1.x.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct TwVersion
        {
            /// <summary>Version majeure.</summary>
            public ushort Major;
            /// <summary>Version mineure.</summary>
            public ushort Minor;
            /// <summary>Code langue.</summary>
            public ushort Language;
            /// <summary>Code pays.</summary>
            public ushort Country;
            /// <summary>Libellé produit versionné.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string Info;
        }

        /// <summary>Identité TWAIN structurée d'une application ou d'une source.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public class TwIdentity
        {
            /// <summary>Jeton attribué par Source Manager.</summary>
            public uint Id;
            /// <summary>Version de l'identité.</summary>
            public TwVersion Version;
            /// <summary>Version majeure du protocole.</summary>
            public ushort ProtocolMajor;
            /// <summary>Version mineure du protocole.</summary>
            public ushort ProtocolMinor;
            /// <summary>Groupes TWAIN pris en charge.</summary>
            public uint SupportedGroups;
            /// <summary>Fabricant déclaré.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string Manufacturer;
            /// <summary>Famille produit déclarée.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string ProductFamily;
            /// <summary>Nom produit nécessaire au sélecteur.</summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
            public string ProductName;
        }

        /// <summary>Structure de l'interface utilisateur TWAIN.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct TwUserInterface
        {
            /// <summary>Affiche l'interface source.</summary>
            public ushort ShowUI;
            /// <summary>Interface source modale.</summary>
            public ushort ModalUI;
            /// <summary>Poignée de fenêtre Windows.</summary>
            public System.IntPtr Parent;
        }

        /// <summary>Événement TWAIN.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct TwEvent
        {
            /// <summary>Pointeur vers MSG Windows.</summary>
            public System.IntPtr Event;
            /// <summary>Message hors système émis par la source.</summary>
            public ushort Message;
        }

        /// <summary>Reste à lire après une image native TWAIN.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct TwPending
        {
            /// <summary>Nombre d'images restantes.</summary>
            public ushort Count;
            /// <summary>Indicateur de fin de travail.</summary>
            public uint EOJ;
        }

        /// <summary>Structure MSG Windows passée à la source TWAIN.</summary>
        public struct WinMsg
        {
            /// <summary>Poignée de fenêtre Windows.</summary>
            public IntPtr hwnd;
            /// <summary>Identificateur du message Windows.</summary>
            public int message;
            /// <summary>Paramètre simple Windows.</summary>
            public IntPtr wParam;
            /// <summary>Paramètre composé Windows.</summary>
            public IntPtr lParam;
            /// <summary>Horodatage Windows.</summary>
            public int time;
            /// <summary>Abscisse souris.</summary>
            public int x;
            /// <summary>Ordonnée souris.</summary>
            public int y;
        }

        /// <summary>
        /// Group, data-type and message codes passed as dg, dat and msg to the single twain_32.dll
        /// entry point. The group values are also combined as flags in SupportedGroups.
        /// </summary>
        const uint CONTROL = 0x1; const uint IMAGE = 0x2;
        const ushort PARENT = 0x4; const ushort IDENTITY = 0x3; const ushort USERINTERFACE = 0x9;
        const ushort EVENT = 0x2; const ushort PENDING = 0x5; const ushort NATIVEXFER = 0x104;
        const ushort OPENDSM = 0x301; const ushort CLOSEDSM = 0x302;
        const ushort GETFIRST = 4; const ushort GETNEXT = 5; const ushort GETDEFAULT = 3;
        const ushort OPENDS = 0x401; const ushort CLOSEDS = 0x402; const ushort ENABLEDS = 0x502;
        const ushort DISABLEDS = 0x501; const ushort PROCESSEVENT = 0x601;
        const ushort GET = 1; const ushort ENDXFER = 0x701; const ushort RESET = 7;
        const ushort XFERREADY = 0x101; const ushort CLOSEDSREQ = 0x102; const ushort CLOSEDSOK = 0x103;

        /// <summary>
        /// Every import binds the same export by ordinal 1. The declarations differ only in the
        /// type of the last argument, which each dat/msg pair expects.
        /// </summary>
        [DllImport("twain_32.dll", EntryPoint = "#1")]
        private static extern ushort DsmParent([In, Out] TwIdentity origin, IntPtr zero,
            uint dg, ushort dat, ushort msg, ref IntPtr hwnd);
        [DllImport("twain_32.dll", EntryPoint = "#1")]
        private static extern ushort DsmIdentity([In, Out] TwIdentity origin, IntPtr zero,
            uint dg, ushort dat, ushort msg, [In, Out] TwIdentity source);
        [DllImport("twain_32.dll", EntryPoint = "#1")]
        private static extern ushort DsUserInterface([In, Out] TwIdentity origin,
            [In, Out] TwIdentity source, uint dg, ushort dat, ushort msg, ref TwUserInterface ui);
        [DllImport("twain_32.dll", EntryPoint = "#1")]
        private static extern ushort DsEvent([In, Out] TwIdentity origin, [In, Out] TwIdentity source,
            uint dg, ushort dat, ushort msg, ref TwEvent ev);
        [DllImport("twain_32.dll", EntryPoint = "#1")]
        private static extern ushort DsNativeXfer([In, Out] TwIdentity origin,
            [In, Out] TwIdentity source, uint dg, ushort dat, ushort msg, ref IntPtr hbitmap);
        [DllImport("twain_32.dll", EntryPoint = "#1")]
        private static extern ushort DsPending([In, Out] TwIdentity origin, [In, Out] TwIdentity source,
            uint dg, ushort dat, ushort msg, ref TwPending pending);
        /// <summary>
        /// Global memory calls used to read the DIB handle returned by a native transfer.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr h);
        [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr h);

        /// <summary>Identité explicite de l'application cliente TWAIN.</summary>
        private static TwIdentity App()
        {
            // A fresh identity is built for each List or Acquire call. Because the class is
            // marshalled [In, Out], whatever the manager writes into it is kept and reused in
            // every later call.
            TwIdentity app = new TwIdentity();
            app.Version.Major = 1;
            app.Version.Language = 2;
            app.Version.Country = 33;
            app.Version.Info = "1";
            app.ProtocolMajor = 1; app.ProtocolMinor = 9;
            // Declares only the control and image groups, the two groups used by the calls below.
            app.SupportedGroups = CONTROL | IMAGE;
            app.Manufacturer = "Exemple Logiciels";
            app.ProductFamily = "Etabli PDF";
            app.ProductName = "Etabli PDF";
            return app;
        }

        /// <summary>Liste les sources TWAIN visibles par Source Manager.</summary>
        public static string List()
        {
            // The form exists only to provide a window handle for opening the manager; it is never
            // shown, and it is disposed on both returns.
            Form form = new Form();
            IntPtr h = form.Handle;
            TwIdentity app = App();
            // If the manager cannot be opened, the method returns an empty string.
            if (DsmParent(app, IntPtr.Zero, CONTROL, PARENT, OPENDSM, ref h) != 0) { form.Dispose(); return ""; }
            string noms = "";
            TwIdentity s = new TwIdentity();
            // Enumerates with GETFIRST, then GETNEXT until a nonzero code, and fills a new
            // identity object at each step.
            ushort rc = DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, GETFIRST, s);
            while (rc == 0)
            {
                noms += s.ProductName + "\n";
                s = new TwIdentity();
                rc = DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, GETNEXT, s);
            }
            DsmParent(app, IntPtr.Zero, CONTROL, PARENT, CLOSEDSM, ref h);
            form.Dispose();
            return noms;
        }

        /// <summary>Acquiert les pages de la source nommée, ou de la source par défaut, dans le dossier.</summary>
        public static string Acquire(string name, string dir)
        {
            Form form = new Form();
            // Shown at zero opacity and kept out of the taskbar, this form gives an invisible live
            // parent for the manager and for the source's dialog.
            form.ShowInTaskbar = false; form.Opacity = 0; form.Show();
            IntPtr h = form.Handle;
            TwIdentity app = App();
            if (DsmParent(app, IntPtr.Zero, CONTROL, PARENT, OPENDSM, ref h) != 0) { form.Close(); return "NODSM"; }
            TwIdentity src = new TwIdentity();
            bool named = false;
            // An empty name skips the search. Otherwise sources are walked until ProductName
            // matches exactly, with ordinal and case-sensitive comparison; if none matches, the
            // default source is used.
            if (name.Length > 0)
            {
                ushort rc = DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, GETFIRST, src);
                while (rc == 0) { if (src.ProductName == name) { named = true; break; } src = new TwIdentity(); rc = DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, GETNEXT, src); }
            }
            if (!named)
            {
                // The default lookup uses a fresh identity, because src may still hold the last
                // enumerated source.
                src = new TwIdentity();
                // Each early exit closes the manager it opened and the form, and returns a status
                // word instead of throwing.
                if (DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, GETDEFAULT, src) != 0)
                { DsmParent(app, IntPtr.Zero, CONTROL, PARENT, CLOSEDSM, ref h); form.Close(); return "NODEVICE"; }
            }
            // On success, src identifies the opened source in every later Ds call.
            if (DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, OPENDS, src) != 0)
            { DsmParent(app, IntPtr.Zero, CONTROL, PARENT, CLOSEDSM, ref h); form.Close(); return "NOOPEN"; }
            // With ShowUI and ModalUI set, the source shows its own dialog, parented to the
            // invisible form.
            TwUserInterface ui = new TwUserInterface(); ui.ShowUI = 1; ui.ModalUI = 1; ui.Parent = h;
            // The filter carries the identities and the folder, so it can forward messages and
            // save pages while Application.Run pumps the loop.
            Filter f = new Filter(); f.App = app; f.Src = src; f.Dir = dir;
            // The filter is installed before the source is enabled, so messages that follow
            // enabling already reach it.
            Application.AddMessageFilter(f);
            try
            {
                // Run blocks until the filter calls Application.ExitThread. If enabling fails, the
                // loop is skipped and teardown runs at once with zero pages, which gives CANCEL.
                if (DsUserInterface(app, src, CONTROL, USERINTERFACE, ENABLEDS, ref ui) == 0)
                { Application.Run(); }
            }
            finally
            {
                Application.RemoveMessageFilter(f);
                // Teardown undoes setup in reverse order, also when saving a page throws, and its
                // return codes are ignored so that every step runs.
                DsUserInterface(app, src, CONTROL, USERINTERFACE, DISABLEDS, ref ui);
                DsmIdentity(app, IntPtr.Zero, CONTROL, IDENTITY, CLOSEDS, src);
                DsmParent(app, IntPtr.Zero, CONTROL, PARENT, CLOSEDSM, ref h);
                form.Close();
            }
            // The status depends only on the page count: at least one saved page gives OK, and
            // none gives CANCEL, including when the user closes the dialog.
            return f.Pages > 0 ? "OK" : "CANCEL";
        }

        /// <summary>
        /// Links the message loop to the source: each message is offered to the source first, and
        /// the source's events drive transfer and shutdown.
        /// </summary>
        private sealed class Filter : IMessageFilter
        {
            /// <summary>
            /// Pages counts saved images and also numbers the files; Done is set whenever the loop
            /// is told to end.
            /// </summary>
            public TwIdentity App; public TwIdentity Src; public string Dir;
            public int Pages; public bool Done;

            public bool PreFilterMessage(ref Message m)
            {
                // Only hwnd, message, wParam and lParam are copied; time and the cursor position
                // stay 0.
                WinMsg msg = new WinMsg();
                msg.hwnd = m.HWnd; msg.message = m.Msg; msg.wParam = m.WParam; msg.lParam = m.LParam;
                // Unmanaged copy of the MSG, which the source reads through TwEvent.Event. The
                // finally block frees it after every message, whichever path returns.
                IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinMsg)));
                try
                {
                    Marshal.StructureToPtr(msg, native, false);
                    TwEvent ev = new TwEvent(); ev.Event = native;
                    ushort rc = DsEvent(App, Src, CONTROL, EVENT, PROCESSEVENT, ref ev);
                    // Any code other than 4 returns false, so Windows Forms dispatches the message
                    // normally. Otherwise the message belongs to the source and is consumed.
                    if (rc != 4) { return false; }
                    // A transfer-ready event pulls the whole batch inside this same call.
                    if (ev.Message == XFERREADY) { Transfer(); }
                    // A close request or close-ok ends the message loop, and Acquire then tears
                    // everything down.
                    if (ev.Message == CLOSEDSREQ || ev.Message == CLOSEDSOK) { Done = true; Application.ExitThread(); }
                    return true;
                }
                finally { Marshal.FreeHGlobal(native); }
            }

            private void Transfer()
            {
                // Shared across iterations: ENDXFER writes the remaining count into it, and that
                // count controls the loop.
                TwPending pending = new TwPending();
                do
                {
                    IntPtr dib = IntPtr.Zero;
                    // The source returns a global memory handle to a DIB in dib. Any code other
                    // than 6 ends the batch.
                    ushort rc = DsNativeXfer(App, Src, IMAGE, NATIVEXFER, GET, ref dib);
                    if (rc != 6)
                    {
                        // RESET clears the remaining images before the loop is left.
                        DsPending(App, Src, CONTROL, PENDING, RESET, ref pending);
                        break;
                    }
                    // Incremented before naming, so files start at page0001.bmp. The "0000" format
                    // pads to four digits (page0012.bmp) and widens beyond 9999.
                    Pages++;
                    // Save only locks and copies the block, so the handle is freed here, also when
                    // saving throws.
                    try { Save(dib, Path.Combine(Dir, "page" + Pages.ToString("0000") + ".bmp")); }
                    finally { GlobalFree(dib); }
                    // ENDXFER finishes this image and updates pending.Count; the loop repeats
                    // while the count is nonzero.
                    DsPending(App, Src, CONTROL, PENDING, ENDXFER, ref pending);
                }
                while (pending.Count != 0);
                // Whether the batch ends normally or through break, the message loop is stopped
                // afterwards.
                Done = true;
                Application.ExitThread();
            }

            private static void Save(IntPtr dib, string path)
            {
                // The locked block holds a BITMAPINFOHEADER, then the color table, then the
                // pixels.
                IntPtr addr = GlobalLock(dib);
                try
                {
                    // The whole block size reported by GlobalSize is copied, and later written
                    // after the file header.
                    int len = (int)GlobalSize(dib).ToUInt64();
                    byte[] data = new byte[len];
                    Marshal.Copy(addr, data, 0, len);
                    // Reads fixed BITMAPINFOHEADER offsets: the header size at 0, the bits per
                    // pixel at 14 and the number of colors used at 32.
                    int hdr = BitConverter.ToInt32(data, 0);
                    int bits = BitConverter.ToInt16(data, 14);
                    int used = BitConverter.ToInt32(data, 32);
                    // Palette entries: the colors-used count if it is nonzero, else 2^bits for 8
                    // bits or fewer, else none. For example, 8-bit with 0 used gives 256, and
                    // 24-bit gives 0.
                    int colors = used != 0 ? used : (bits <= 8 ? 1 << bits : 0);
                    // Pixel offset = 14-byte file header + info header + 4 bytes per palette
                    // entry. For example, 14 + 40 + 256×4 = 1078 for 8-bit, or 54 for 24-bit.
                    int offset = 14 + hdr + colors * 4;
                    // FileMode.Create overwrites an existing file of the same name, and the folder
                    // must already exist.
                    using (FileStream fs = new FileStream(path, FileMode.Create))
                    using (BinaryWriter w = new BinaryWriter(fs))
                    {
                        // The file header is the signature, the total size 14 + len, a zero
                        // reserved int, then the pixel offset; the DIB bytes follow unchanged.
                        w.Write((ushort)0x4D42); w.Write(14 + len); w.Write(0); w.Write(offset);
                        w.Write(data);
                    }
                }
                finally { GlobalUnlock(dib); }
            }
        }
    }
}
