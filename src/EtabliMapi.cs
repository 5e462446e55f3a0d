/*
 * Builds a MAPI message in unmanaged memory and hands it to MAPISendMailW. Send splits
 * newline-separated paths, attachment names and recipients. It lays out FileDesc and Recip records
 * back to back in HGlobal blocks, points a Message at them and calls MAPI with the logon-UI and
 * dialog flags. The finally block destroys the records and frees both blocks whether the call
 * succeeds or throws. The MAPI return code is passed back unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace EtabliOutils
{
    static class EtabliMapi
    {
        // MAPI structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class Message
        {
            /// <summary>
            /// Field order and types here, and in Recip and FileDesc, set the sequential native
            /// layout; reordering them breaks the marshalled structure.
            /// </summary>
            public int reserved;

            public string subject;

            public string noteText;

            public string messageType;

            public string dateReceived;

            public string conversationID;

            public int flags;

            public IntPtr originator;

            public int recipCount;

            public IntPtr recips;

            public int fileCount;

            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class Recip
        {
            public int reserved;

            public int recipClass;

            public string name;

            public string address;

            public int eidSize;

            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class FileDesc
        {
            public int reserved;

            public int flags;

            /// <summary>
            /// -1 leaves the attachment's position in the message text unset.
            /// </summary>
            public int position = -1;

            public string pathName;

            public string fileName;

            public IntPtr fileType;
        }

        [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode)]
        private static extern int MAPISendMailW(IntPtr session, IntPtr hwnd, Message message, int flags, int reserved);

        public static int Send(string path, string name, string subject, string body, string to)
        {
            // Empty lines are dropped from paths but not from names, so a blank path line shifts
            // the pairing. Example: paths "a\n\nb" with names "x\ny" give a with x and b with y.
            string[] pathList = string.IsNullOrEmpty(path) ? new string[0] : path.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string[] nameList = string.IsNullOrEmpty(name) ? new string[0] : name.Split('\n');

            //  Create file array
            int sFile = Marshal.SizeOf(typeof(FileDesc));
            // At least one record's worth is allocated, so pFile is never zero, even with no
            // attachments.
            IntPtr pFile = Marshal.AllocHGlobal(sFile * Math.Max(1, pathList.Length));
            int filesWritten = 0;

            //  Create recipient array
            string[] recipList = string.IsNullOrEmpty(to) ? new string[0] : to.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int sRecip = Marshal.SizeOf(typeof(Recip));

            // With no recipients, the pointer is zero and the count is 0.
            IntPtr pRecip = recipList.Length == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(sRecip * recipList.Length);
            try
            {
                for (int iPath = 0; iPath < pathList.Length; iPath++)
                {
                    FileDesc file = new FileDesc();
                    file.pathName = pathList[iPath];
                    file.fileName = (iPath < nameList.Length) ? nameList[iPath] : null;
                    Marshal.StructureToPtr(file, new IntPtr(pFile.ToInt64() + (iPath * sFile)), false);
                    // Counts the records actually written, so the finally block destroys only
                    // those.
                    filesWritten = filesWritten + 1;
                }

                for (int iRecip = 0; iRecip < recipList.Length; iRecip++)
                {
                    Recip recip = new Recip();
                    // Each line is a name and an address separated by a tab; without a tab, the
                    // single value serves as both. Example: "N\tA" gives name N and address
                    // SMTP:A.
                    string[] valueList = recipList[iRecip].Split('\t');
                    recip.recipClass = 1; // to:
                    recip.name = valueList[0];
                    recip.address = "SMTP:" + (valueList.Length == 1 ? valueList[0] : valueList[1]);
                    Marshal.StructureToPtr(recip, new IntPtr(pRecip.ToInt64() + (iRecip * sRecip)), false);
                }

                //  Create message object
                EtabliMapi.Message msg = new EtabliMapi.Message();
                msg.subject = subject;
                msg.fileCount = pathList.Length;
                msg.files = pFile;
                // An empty body is left null rather than passed as an empty string.
                if (!string.IsNullOrEmpty(body)) msg.noteText = body;
                msg.recipCount = recipList.Length;
                msg.recips = pRecip;

                // Flags: 1 MAPI_LOGON_UI, 8 MAPI_DIALOG
                return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, msg, 1 + 8, 0);
            }
            finally
            {
                //  Release file array
                for (int iPath2 = 0; iPath2 < filesWritten; iPath2++)
                {
                    // Frees the strings marshalled into each written file record before the block
                    // itself is freed.
                    Marshal.DestroyStructure(new IntPtr(pFile.ToInt64() + (iPath2 * sFile)), typeof(FileDesc));
                }
                Marshal.FreeHGlobal(pFile);

                //  Release recipient array
                for (int iRecip2 = 0; iRecip2 < recipList.Length; iRecip2++)
                {
                    // Frees the marshalled name and address strings of each recipient record.
                    Marshal.DestroyStructure(new IntPtr(pRecip.ToInt64() + (iRecip2 * sRecip)), typeof(Recip));
                }
                if (pRecip != IntPtr.Zero) Marshal.FreeHGlobal(pRecip);
            }
        }
    }
}
