/*
 * Shows a text bubble through the Windows Mobile shell notification API, which is imported from
 * aygshell.dll by ordinal. Every bubble uses the same class id and message id. Show therefore
 * removes the bubble it counts as present before adding the new one, so each call replaces the
 * last. The static count rises only when an add returns 0 and falls only when a remove does; Clear
 * uses the same ids.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RalvaNex
{
    internal class MsgBox
    {
        private const Int32 MB_ICONINFORMATION        = 0x00000040;
        private const uint SHNP_INFORM                 = 0x000001b1;
        private const uint SHNP_ICONIC                 = 0;
        private const uint SHNUM_PRIORITY              = 0x00000001;
        private const uint SHNUM_DURATION              = 0x00000002;
        private const uint SHNUM_ICON                  = 0x00000004;
        private const uint SHNUM_HTML                  = 0x00000008;
        private const uint SHNUM_TITLE                 = 0x00000010;
        private const uint SHNF_STRAIGHTTOTRAY         = 0x00000001;
        private const uint SHNF_CRITICAL               = 0x00000002;
        private const uint SHNF_FORCEMESSAGE           = 0x00000008;

        /// <summary>
        /// Field order and types mirror the native notification record; cbStruct must hold its
        /// marshaled size, and both pointers must address null-terminated UTF-16 text.
        /// </summary>
        private struct SHNOTIFICATIONDATA
        {
          public uint cbStruct;
          public uint dwID;
          public uint npPriority;
          public uint csDuration;
          public IntPtr hicon;
          public uint grfFlags;
          public Guid clsid;
          public IntPtr hwndSink;
          public unsafe void* pszHTML;
          public unsafe void* pszTitle;
          public uint lParam;
        }

        [DllImport("aygshell.dll", EntryPoint="#155")]
        private extern static Int32 SHNotificationAdd(ref SHNOTIFICATIONDATA shinfo);

        [DllImport("aygshell.dll", EntryPoint="#157")]
        private extern static Int32 SHNotificationRemove(ref Guid clsid, uint dwID);

        [DllImport("aygshell.dll", EntryPoint="#158")]
        private extern static Int32 SHNotificationUpdate(uint grnumUpdateMask, ref SHNOTIFICATIONDATA shinfo);

        [DllImport("coredll.dll", EntryPoint="LoadIcon")]
        private extern static IntPtr LoadIcon(IntPtr hInstance, uint Icon);

        private static Guid clsid = new Guid("{124AFF65-74CE-41b6-B219-E38B017C002C}");
        private static uint msgid = 1;
        private static uint count = 0;

        public static unsafe void Show(String message, String title, uint duration)
        {
            SHNOTIFICATIONDATA nid = new SHNOTIFICATIONDATA();

            // The shell reads from a char array copy, which carries no terminator, so one is
            // appended; for example "Hi" becomes H, i, \0, and null becomes an empty string.
            if (message != null)
                message += '\0';
            else
                message = new String('\0', 1);
            if (title != null)
                title += '\0';
            else
                title = new String('\0', 1);

            if (duration != 0)
                nid.csDuration = duration;
            else
                nid.csDuration = 5; // 5 seconds
            nid.dwID = msgid;
            nid.clsid = clsid;
            nid.cbStruct = (uint)Marshal.SizeOf(nid);
            nid.npPriority = SHNP_INFORM;
            nid.grfFlags = SHNF_FORCEMESSAGE;

            // Pinning stops the arrays from moving while the shell reads them; the pointers are
            // valid only inside this block, so both native calls must stay here.
            fixed (char *pTitle = title.ToCharArray())
            fixed (char *pMessage = message.ToCharArray())
            {
                nid.pszTitle = pTitle;
                nid.pszHTML = pMessage;
                try
                {
                    // Any exception from the native calls is swallowed, so a failed add leaves
                    // count unchanged and Show returns quietly.
                    if (count > 0 && SHNotificationRemove(ref clsid, msgid) == 0) --count;
                    if (SHNotificationAdd(ref nid) == 0) ++count;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// When count is zero the remove is still tried but its result is ignored, so count never
        /// drops below zero.
        /// </summary>
        public static void Clear()
        {
            if (count > 0)
            {
                if (SHNotificationRemove(ref clsid, msgid) == 0) --count;
            }
            else
                SHNotificationRemove(ref clsid, msgid);
        }
    }
}

namespace STD.MsgBox
{
    /// <summary>
    /// The icon RalvaNex names where MsgBox.Show takes the bubble's duration; as a duration it is
    /// 0, so the bubble keeps its 5 second default.
    /// </summary>
    internal static class MessageIcon
    {
        public const uint Information = 0;
    }
}
