using System;
using System.IO;
using System.Text;

namespace EvtaLix.Setup
{
    /// <summary>
    /// The launcher's shortcuts in the Start menu and on the desktop, written and read as shell link
    /// files (.lnk, MS-SHLLINK) by the program itself.
    /// </summary>
    internal static class Shortcuts
    {
        private const string LinkName = "EvtaLix Launcher.lnk";
        private const int HeaderSize = 0x4C;
        private const int LinkInfoHeaderSize = 0x24;     // with the Unicode path offsets
        private const int HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasWorkingDir = 0x10, IsUnicode = 0x80;
        private const int VolumeIdAndLocalBasePath = 0x1;
        private static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public static string StartMenuLink => Path.Combine(StartMenuPrograms, LinkName);

        public static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName);

        // Windows keeps the current user's Start menu under the roaming profile; Mono has no Programs folder.
        private static string StartMenuPrograms
        {
            get
            {
                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                return programs.Length > 0 ? programs
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            }
        }

        public static void Create(string link, string target, string workingDir)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(HeaderSize);
            w.Write(ShellLinkClsid.ToByteArray());
            w.Write(HasLinkInfo | HasWorkingDir | IsUnicode);
            w.Write(0x80);                  // FILE_ATTRIBUTE_NORMAL
            w.Write(new byte[3 * 8 + 4 + 4]); // times, file size, icon index
            w.Write(1);                     // SW_SHOWNORMAL
            w.Write(new byte[2 + 2 + 4 + 4]); // hot key, reserved

            // LinkInfo: header, a fixed-drive VolumeID with an empty label, then the target as
            // the local base path (ANSI and UTF-16) with empty common path suffixes.
            var ansi = Encoding.Default.GetBytes(target + "\0");
            var unicode = Encoding.Unicode.GetBytes(target + "\0");
            const int volumeIdSize = 0x11;
            int localBase = LinkInfoHeaderSize + volumeIdSize;
            int suffix = localBase + ansi.Length;
            int localBaseUnicode = suffix + 1;
            int suffixUnicode = localBaseUnicode + unicode.Length;
            w.Write(suffixUnicode + 2);
            w.Write(LinkInfoHeaderSize);
            w.Write(VolumeIdAndLocalBasePath);
            w.Write(LinkInfoHeaderSize);
            w.Write(localBase);
            w.Write(0);
            w.Write(suffix);
            w.Write(localBaseUnicode);
            w.Write(suffixUnicode);
            w.Write(volumeIdSize);
            w.Write(3);                     // DRIVE_FIXED
            w.Write(0);                     // serial number
            w.Write(0x10);                  // label offset
            w.Write((byte)0);
            w.Write(ansi);
            w.Write((byte)0);
            w.Write(unicode);
            w.Write((short)0);

            // StringData: the working directory, counted in characters.
            w.Write((ushort)workingDir.Length);
            w.Write(Encoding.Unicode.GetBytes(workingDir));
            w.Write(0);                     // terminal ExtraData block
            w.Flush();

            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            File.WriteAllBytes(link, body.ToArray());
        }

        /// <summary>Deletes the shortcuts in the Start menu and on the desktop whose target lies inside <paramref name="dir"/>.</summary>
        public static void RemoveTargeting(string dir)
        {
            foreach (var folder in new[] { Path.GetDirectoryName(StartMenuLink), Path.GetDirectoryName(DesktopLink) })
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var link in Directory.GetFiles(folder, "*.lnk"))
                {
                    var target = Target(link);
                    if (target == null || !PathUtil.IsInside(target, dir)) continue;
                    FileOps.DeleteFile(link);
                    Log.Info("Removed shortcut " + link + " (" + target + ")");
                }
            }
        }

        /// <summary>The local path a shell link points at, or null when the file isn't one or has none.</summary>
        private static string? Target(string link)
        {
            try
            {
                var bytes = File.ReadAllBytes(link);
                if (BitConverter.ToInt32(bytes, 0) != HeaderSize || new Guid(Slice(bytes, 4, 16)) != ShellLinkClsid) return null;
                int flags = BitConverter.ToInt32(bytes, 20);
                int at = HeaderSize;
                if ((flags & HasLinkTargetIdList) != 0) at += 2 + BitConverter.ToUInt16(bytes, at);
                if ((flags & HasLinkInfo) == 0 || (BitConverter.ToInt32(bytes, at + 8) & VolumeIdAndLocalBasePath) == 0) return null;

                int headerSize = BitConverter.ToInt32(bytes, at + 4);
                if (headerSize >= LinkInfoHeaderSize)
                    return ReadString(bytes, at + BitConverter.ToInt32(bytes, at + 28), Encoding.Unicode)
                           + ReadString(bytes, at + BitConverter.ToInt32(bytes, at + 32), Encoding.Unicode);
                return ReadString(bytes, at + BitConverter.ToInt32(bytes, at + 16), Encoding.Default)
                       + ReadString(bytes, at + BitConverter.ToInt32(bytes, at + 24), Encoding.Default);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or IndexOutOfRangeException)
            {
                Log.Warn("Could not read shortcut " + link + ": " + ex.Message);
                return null;
            }
        }

        private static byte[] Slice(byte[] bytes, int offset, int count)
        {
            var part = new byte[count];
            Array.Copy(bytes, offset, part, 0, count);
            return part;
        }

        /// <summary>A NUL-terminated string in the given encoding.</summary>
        private static string ReadString(byte[] bytes, int offset, Encoding encoding)
        {
            int unit = encoding == Encoding.Unicode ? 2 : 1;
            int end = offset;
            while (bytes[end] != 0 || (unit == 2 && bytes[end + 1] != 0)) end += unit;
            return encoding.GetString(bytes, offset, end - offset);
        }
    }
}
